using Newtonsoft.Json;
using System;
using repo = StatiGen.Core.Models.Repository;

namespace StatiGen.Core.Models.Data;

/// <summary>
/// Deployment of a build to a site. Status starts as "processing", matching DeploySave.
/// </summary>
public class Deploy
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("created")]
    public DateTime Created { get; set; } = DateTime.UtcNow;

    [JsonProperty("siteId")]
    public int SiteId { get; set; }

    [JsonProperty("buildId")]
    public int BuildId { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; } = "processing";


    /// <summary>
    /// Updates the local instance from the source
    /// </summary>
    /// <param name="item"></param>
    public Deploy PumpMembers(repo.DeploySave item)
    {
        // Overwrites every field, including the Created timestamp set at construction.
        Id = item.Id;
        Created = item.Created;
        BuildId = item.BuildId;
        SiteId = item.SiteId;
        Status = item.Status;

        return this;
    }

    /// <summary>
    /// Returns a new object for saving to the repository
    /// </summary>
    /// <returns></returns>
    public repo.DeploySave ToSave()
    {
        // ToSave and PumpMembers map the same five fields, so a round trip keeps them all.
        return new repo.DeploySave()
        {
            Id = this.Id,
            Created = this.Created,
            BuildId = this.BuildId,
            SiteId = this.SiteId,
            Status = this.Status
        };
    }

}
