/*
 * Four flags for one site group, stored as values of Permissions.Groups and serialised under these
 * lower-case JSON names.
 */
using Newtonsoft.Json;

namespace StatiGen.Core.Models.Data;

public class SiteGroupPermission
{
    [JsonProperty("display")]
    public bool Display { get; set; }
    [JsonProperty("createSite")]
    public bool CreateSite { get; set; }
    [JsonProperty("edit")]
    public bool Edit { get; set; }
    [JsonProperty("remove")]
    public bool Remove { get; set; }
}
