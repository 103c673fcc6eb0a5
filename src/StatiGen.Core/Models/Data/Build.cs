/*
 * Describes one build of a site and maps it to and from the BuildSave row. PumpMembers loads every
 * field from a row and returns this instance; ToSave creates a new row from the current values.
 * The JsonProperty attributes fix the camel-case names used in JSON output.
 */
using Newtonsoft.Json;
using System;
using repo = StatiGen.Core.Models.Repository;

namespace StatiGen.Core.Models.Data;

public class Build
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("created")]
    public DateTime Created { get; set; } = DateTime.UtcNow;

    [JsonProperty("siteId")]
    public int SiteId { get; set; }

    /// <summary>
    /// Until a value is set, a new build reads as type "unknown" with status "processing", the same
    /// defaults BuildSave uses.
    /// </summary>
    [JsonProperty("buildType")]
    public string BuildType { get; set; } = "unknown";

    [JsonProperty("status")]
    public string Status { get; set; } = "processing";

    /// <summary>
    /// Updates the local instance from the source
    /// </summary>
    /// <param name="item"></param>
    public Build PumpMembers(repo.BuildSave item)
    {
        Id = item.Id;
        Created = item.Created;
        SiteId = item.SiteId;
        BuildType = item.BuildType;
        Status = item.Status;

        return this;
    }

    /// <summary>
    /// Returns a new object for saving to the repository
    /// </summary>
    /// <returns></returns>
    public repo.BuildSave ToSave()
    {
        return new repo.BuildSave()
        {
            Id = this.Id,
            Created = this.Created,
            SiteId = this.SiteId,
            BuildType= this.BuildType,
            Status= this.Status
        };
    }

}
