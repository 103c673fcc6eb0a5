/*
 * NPoco row for the statigenSite table with an auto-incremented id. With ExplicitColumns, only
 * properties carrying a Column attribute are mapped. Site's collections are held here as JSON
 * strings, and Site.PumpMembers parses them while Site.ToSave writes them. Scalar fields map one
 * to one with Site.
 */
using NPoco;
using System;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;

namespace StatiGen.Core.Models.Repository;

[TableName("statigenSite")]
[PrimaryKey("id", AutoIncrement = true)]
[ExplicitColumns]
public class SiteSave
{
    [Column("id")] public int Id { get; set; }
    [Column("groupId")] public int GroupId { get; set; }
    [Column("autoPublish")] public bool AutoPublish { get; set; }
    [Column("name")] public string? Name { get; set; }
    [Column("hostName")] public string? HostName { get; set; }
    [Column("siteRootNode")] public int SiteRootNode { get; set; }
    [Column("contentRootNode")] public int ContentRootNode { get; set; }
    [Column("builder")] public string? Builder { get; set; }

    /// <summary>
    /// PostBuildActions and MultiSite are nullable; Site.PumpMembers checks them for null before
    /// parsing.
    /// </summary>
    [Column("postBuildActions")] public string? PostBuildActions { get; set; }

    [Column("deployer")] public string? Deployer { get; set; }
    /// <summary>
    /// These default to "{}" and "[]" so a new row holds valid empty JSON rather than null.
    /// </summary>
    [Column("deployerOptions")] public string DeployerOptions { get; set; } = "{}";
    [Column("transformers")] public string Transformers { get; set; } = "[]";
    [Column("assets")] public string Assets { get; set; } = "[]";
    [Column("lastPublishedDate")] public DateTime LastPublishedDate { get; set; }
    [Column("lastPublishedTimeTaken")] public int LastPublishedTimeTaken { get; set; }
    [Column("sourceUrl")] public string? SourceUrl { get; set; }
    [Column("deployBlocked")] public bool DeployBlocked { get; set; }
    [Column("deployBlockedReason")] public string? DeployBlockedReason { get; set; }
    [Column("mode")] public string? Mode { get; set; }
    [Column("multiSite")] public string? MultiSite { get; set; }
}
