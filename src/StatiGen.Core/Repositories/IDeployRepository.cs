/*
 * Data access for deploy records. When GetLastDeployed returns null, CleanBuilds logs it and keeps
 * only builds since the last full build.
 */
using StatiGen.Core.Models.Data;

namespace StatiGen.Core.Repositories;

public interface IDeployRepository
{
    IEnumerable<Deploy> GetAll();
    IEnumerable<Deploy> GetBySite(int siteId);
    Deploy? GetById(int id);
    Deploy Insert(Deploy data);
    Deploy Update(int id, Deploy data);
    void Delete(int id);
    void Delete(int[] id);
    Deploy? GetLastDeployed(int siteId);
}
