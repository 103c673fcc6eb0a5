/*
 * Data access for sites. CleanBuilds reads GetAll to visit every site in turn.
 */
using StatiGen.Core.Models.Data;

namespace StatiGen.Core.Repositories;

public interface ISiteRepository
{
    IEnumerable<Site> GetAll();
    Site? GetById(int id);
    Site Insert(Site data);
    Site Update(int id, Site data);
    void Delete(int id);
    void Delete(int[] id);
}
