/*
 * Holds a site's full configuration: its nodes, builder, deployer, transformers, assets,
 * publishing state and multi-site entries. It converts to and from the SiteSave row, where the
 * lists and maps are stored as JSON strings. PumpMembers parses each JSON column, replaces any
 * null result with an empty collection, and then copies every value into this instance. ToSave
 * reverses this by serialising each collection. A site loaded through PumpMembers therefore has no
 * null collections.
 */
using Newtonsoft.Json;
using StatiGen.Core.Constants;
using System;
using System.Collections.Generic;
using repo = StatiGen.Core.Models.Repository;

namespace StatiGen.Core.Models.Data;

public class Site
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("groupId")]
    public int GroupId { get; set; }

    [JsonProperty("autoPublish")]
    public bool AutoPublish { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("hostName")]
    public string? HostName { get; set; }

    [JsonProperty("siteRootNode")]
    public int SiteRootNode { get; set; }

    [JsonProperty("contentRootNode")]
    public int ContentRootNode { get; set; }

    [JsonProperty("builder")]
    public string? Builder { get; set; }

    [JsonProperty("postBuildActions")]
    public List<string> PostBuildActions { get; set; } = new List<string>();

    [JsonProperty("deployer")]
    public string? Deployer { get; set; }

    /// <summary>
    /// DeployerOptions, Transformers, Assets and MultiSite have no initialiser and are null until
    /// PumpMembers or a caller sets them.
    /// </summary>
    [JsonProperty("deployerOptions")]
    public Dictionary<string, string> DeployerOptions { get; set; }

    [JsonProperty("transformers")]
    public List<string> Transformers { get; set; }

    [JsonProperty("assets")]
    public List<string> Assets { get; set; }

    [JsonProperty("lastPublishedDate")]
    public DateTime LastPublishedDate { get; set; }

    [JsonProperty("lastPublishedTimeTaken")]
    public int LastPublishedTimeTaken { get; set; }

    [JsonProperty("sourceUrl")]
    public string? SourceUrl { get; set; }

    [JsonProperty("deployBlocked")]
    public bool DeployBlocked { get; set; }

    [JsonProperty("deployBlockedReason")]
    public string? DeployBlockedReason { get; set; }

    [JsonProperty("mode")]
    public string? Mode { get; set; }

    /// <summary>
    /// If ToSave runs while one of these is still null, it writes the text "null"; PumpMembers
    /// later reads that back as an empty collection.
    /// </summary>
    [JsonProperty("multiSite")]
    public List<MultiSiteItem> MultiSite { get; set; }

    /// <summary>
    /// Updates the local instance from the source
    /// </summary>
    /// <param name="siteSave"></param>
    public Site PumpMembers(repo.SiteSave siteSave)
    {
        // DeployerOptions is a non-nullable column with "{}" as its default; a stored "null" still
        // deserialises to null and falls back to an empty map.
        Dictionary<string, string>? deployerOptions = JsonConvert.DeserializeObject<Dictionary<string, string>>(siteSave.DeployerOptions);
        if (deployerOptions == null)
        {
            deployerOptions = new Dictionary<string, string>();
        }

        var transformers = JsonConvert.DeserializeObject<List<string>>(siteSave.Transformers);
        if (transformers == null)
        {
            transformers = new List<string>();
        }

        var assets = JsonConvert.DeserializeObject<List<string>>(siteSave.Assets);
        if (assets == null)
        {
            assets = new List<string>();
        }

        // MultiSite is a nullable column, so parsing is skipped when it is null;
        // JsonConvert.DeserializeObject throws on a null string. An empty list stands in for null.
        var multiSite = new List<MultiSiteItem>();
        if (siteSave.MultiSite != null)
        {
            multiSite = JsonConvert.DeserializeObject<List<MultiSiteItem>>(siteSave.MultiSite);

            if (multiSite == null)
            {
                multiSite = new List<MultiSiteItem>();
            }
        }


        // Ensure postBuildActions is never null
        var postBuildActions = new List<string>();
        // PostBuildActions gets the same guard: a null column skips parsing, and a null parse
        // result, such as from the text "null", becomes an empty list.
        if (siteSave.PostBuildActions != null)
        {
            postBuildActions = JsonConvert.DeserializeObject<List<string>>(siteSave.PostBuildActions);
        }
        if(postBuildActions == null)
        {
            postBuildActions = new List<string>();
        }

        // Assignment comes after all parsing, so a deserialisation exception leaves this instance
        // unchanged.
        Id = siteSave.Id;
        GroupId = siteSave.GroupId;
        Name = siteSave.Name;
        HostName = siteSave.HostName;
        AutoPublish = siteSave.AutoPublish;
        SiteRootNode = siteSave.SiteRootNode;
        ContentRootNode = siteSave.ContentRootNode;
        Builder = siteSave.Builder;
        PostBuildActions = postBuildActions;
        Deployer = siteSave.Deployer;
        DeployerOptions = deployerOptions;
        Transformers = transformers;
        Assets = assets;
        LastPublishedDate = siteSave.LastPublishedDate;
        LastPublishedTimeTaken = siteSave.LastPublishedTimeTaken;
        SourceUrl = siteSave.SourceUrl;
        DeployBlocked = siteSave.DeployBlocked;
        DeployBlockedReason = siteSave.DeployBlockedReason;
        Mode = siteSave.Mode;
        MultiSite = multiSite;

        return this;
    }

    /// <summary>
    /// Returns a new object for saving to the repository
    /// </summary>
    /// <returns></returns>
    public repo.SiteSave ToSave()
    {
        // Each collection is serialised separately; for example, Transformers ["a","b"] is stored
        // as the text ["a","b"] in the transformers column.
        return new repo.SiteSave()
        {
            Id = Id,
            GroupId = GroupId,
            Name = Name,
            HostName = HostName,
            AutoPublish = AutoPublish,
            SiteRootNode = SiteRootNode,
            ContentRootNode = ContentRootNode,
            Builder = Builder,
            PostBuildActions = JsonConvert.SerializeObject(PostBuildActions),
            Deployer = Deployer,
            DeployerOptions = JsonConvert.SerializeObject(DeployerOptions),
            Transformers = JsonConvert.SerializeObject(Transformers),
            Assets = JsonConvert.SerializeObject(Assets),
            LastPublishedDate = LastPublishedDate,
            LastPublishedTimeTaken = LastPublishedTimeTaken,
            SourceUrl = SourceUrl,
            DeployBlocked = DeployBlocked,
            DeployBlockedReason = DeployBlockedReason,
            Mode = Mode,
            MultiSite = JsonConvert.SerializeObject(MultiSite),

        };
    }

}
