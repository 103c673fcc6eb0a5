using Newtonsoft.Json;
using repo = StatiGen.Core.Models.Repository;

namespace StatiGen.Core.Models.Data;

/// <summary>
/// Named group of sites. Name may be null.
/// </summary>
public class SiteGroup
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Updates the local instance from the source
    /// </summary>
    /// <param name="siteSave"></param>
    public SiteGroup PumpMembers(repo.SiteGroupSave siteSave)
    {
        // Copies both stored fields and returns this, so the call can be chained.
        Id = siteSave.Id;
        Name = siteSave.Name;

        return this;
    }

    /// <summary>
    /// Returns a new object for saving to the repository
    /// </summary>
    /// <returns></returns>
    public repo.SiteGroupSave ToSave()
    {
        return new repo.SiteGroupSave()
        {
            Id = Id,
            Name= Name,
        };
    }

}
