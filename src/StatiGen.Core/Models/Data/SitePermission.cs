/*
 * Five per-site flags, display, edit, remove, build and deploy, kept as values of
 * Permissions.Sites and written to JSON under these names.
 */
using Newtonsoft.Json;

namespace StatiGen.Core.Models.Data;

public class SitePermission
{
    [JsonProperty("display")]
    public bool Display { get; set; }
    [JsonProperty("edit")]
    public bool Edit { get; set; }
    [JsonProperty("remove")]
    public bool Remove { get; set; }
    [JsonProperty("build")]
    public bool Build { get; set; }
    [JsonProperty("deploy")]
    public bool Deploy { get; set; }
}
