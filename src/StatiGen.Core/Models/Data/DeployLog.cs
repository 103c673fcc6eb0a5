/*
 * Holds one log line written during a deploy, linked to a deploy and a document, and maps it to
 * and from DeployLogSave. PumpMembers copies all six row values into this instance and returns it;
 * ToSave creates a new row holding the same values.
 */
using Newtonsoft.Json;
using System;
using repo = StatiGen.Core.Models.Repository;

namespace StatiGen.Core.Models.Data;

public class DeployLog
{
    [JsonProperty("id")]
    public int Id { get; set; }

    /// <summary>
    /// DeployId and DocumentId stay 0 until set; Created defaults to the UTC construction time.
    /// </summary>
    [JsonProperty("deployId")]
    public int DeployId { get; set; } = 0;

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
    public DeployLog PumpMembers(repo.DeployLogSave item)
    {
        // Every field is replaced from the row, including Created, so the construction-time
        // default is lost.
        Id = item.Id;
        DeployId = item.DeployId;
        Created = item.Created;
        Level = item.Level;
        Message = item.Message;
        DocumentId = item.DocumentId;
        return this;
    }

    /// <summary>
    /// Returns a new object for saving to the repository
    /// </summary>
    /// <returns></returns>
    public repo.DeployLogSave ToSave()
    {
        return new repo.DeployLogSave()
        {
            Id = Id,
            DeployId = DeployId,
            Created = Created,
            Level = Level,
            Message = Message,
            DocumentId = DocumentId
        };
    }

}
