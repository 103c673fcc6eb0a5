/*
 * Holds one log line written during a build, tied to a build, a site and a document. It converts
 * to and from BuildLogSave: PumpMembers fills this instance from a stored row and returns it, and
 * ToSave builds a new row. Neither method reads or writes SiteId, so that value is set only by
 * whoever uses this object.
 */
using Newtonsoft.Json;
using System;
using repo = StatiGen.Core.Models.Repository;

namespace StatiGen.Core.Models.Data;

public class BuildLog
{
    [JsonProperty("id")]
    public int Id { get; set; }

    /// <summary>
    /// BuildId, SiteId and DocumentId stay 0 until a caller or PumpMembers sets them.
    /// </summary>
    [JsonProperty("buildId")]
    public int BuildId { get; set; } = 0;

    [JsonProperty("siteId")]
    public int SiteId { get; set; } = 0;

    [JsonProperty("created")]
    public DateTime Created { get; set; } = DateTime.UtcNow;

    [JsonProperty("level")]
    public string Level { get; set; } = string.Empty;

    [JsonProperty("message")]
    public string Message { get; set; } = string.Empty;

    [JsonProperty("documentId")]
    public int DocumentId { get; set; } = 0;

    /// <summary>
    /// Updates the local instance from the source
    /// </summary>
    /// <param name="item"></param>
    public BuildLog PumpMembers(repo.BuildLogSave item)
    {
        // Copies the row's values into this instance and returns it, which allows chaining after
        // `new BuildLog()`.
        this.Id = item.Id;
        this.BuildId = item.BuildId;
        this.Created = item.Created;
        this.Level = item.Level;
        this.Message = item.Message;
        this.DocumentId = item.DocumentId;
        return this;
    }

    /// <summary>
    /// Returns a new object for saving to the repository
    /// </summary>
    /// <returns></returns>
    public repo.BuildLogSave ToSave()
    {
        // Returns a fresh row with no SiteId field set from this instance.
        return new repo.BuildLogSave()
        {
            Id = this.Id,
            BuildId = this.BuildId,
            Created = this.Created,
            Level = this.Level,
            Message = this.Message,
            DocumentId = this.DocumentId
        };
    }

}
