using Newtonsoft.Json;
using repo = StatiGen.Core.Models.Repository;

namespace StatiGen.Core.Models.Data;

/// <summary>
/// Queued content change for a site node. Action defaults to "unknown".
/// </summary>
public class PendingChange
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("siteId")]
    public int SiteId { get; set; }

    [JsonProperty("nodeId")]
    public int NodeId { get; set; }

    [JsonProperty("action")]
    public string Action { get; set; } = "unknown";

    /// <summary>
    /// Updates the local instance from the source
    /// </summary>
    /// <param name="item"></param>
    public PendingChange PumpMembers(repo.PendingChangeSave item)
    {
        // Copies the four stored fields and returns this for chaining.
        Id = item.Id;
        SiteId = item.SiteId;
        NodeId = item.NodeId;
        Action = item.Action;

        return this;
    }

    /// <summary>
    /// Returns a new object for saving to the repository
    /// </summary>
    /// <returns></returns>
    public repo.PendingChangeSave ToSave()
    {
        // Builds a new save object on each call, separate from this instance.
        return new repo.PendingChangeSave()
        {
            Id = Id,
            SiteId = SiteId,
            NodeId = NodeId,
            Action = Action
        };
    }

}
