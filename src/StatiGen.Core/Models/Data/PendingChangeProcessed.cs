/*
 * Describes a node's change for a site along with the page name and URL, both nullable; Action
 * defaults to "unknown".
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace StatiGen.Core.Models.Data;

public class PendingChangeProcessed
{

    [JsonProperty("siteId")]
    public int SiteId { get; set; }

    [JsonProperty("nodeId")]
    public int NodeId { get; set; }

    [JsonProperty("pageName")]
    public string? PageName { get; set; }

    [JsonProperty("pageUrl")]
    public string? PageUrl { get; set; }

    [JsonProperty("action")]
    public string Action { get; set; } = "unknown";
}
