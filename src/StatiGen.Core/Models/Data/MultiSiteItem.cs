/*
 * Pairs an id with an array of content node ids; Site keeps a list of these entries.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace StatiGen.Core.Models.Data;

public class MultiSiteItem
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("contentNodes")]
    public int[] ContentNodes { get; set; }
}
