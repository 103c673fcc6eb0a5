/*
 * Data access for site groups: list, fetch by id, insert, update and delete.
 */
using StatiGen.Core.Models.Data;

namespace StatiGen.Core.Repositories;

public interface ISiteGroupRepository
{
    IEnumerable<SiteGroup> GetAll();
    SiteGroup? GetById(int id);
    SiteGroup Insert(SiteGroup data);
    SiteGroup Update(int id, SiteGroup data);
    void Delete(int id);
    void Delete(int[] id);
}
