/*
 * Data access for records of files deployed per site, found by id or by site and path, with
 * nullable results when a lookup can miss.
 */
#region

using StatiGen.Core.Models.Data;

#endregion

namespace StatiGen.Core.Repositories;

public interface IDeployedFileRepository
{
    IEnumerable<DeployedFile> GetAll();
    IEnumerable<DeployedFile> GetBySiteId(int siteId);
    DeployedFile? GetBySiteAndPath(int siteId, string path);
    DeployedFile? GetById(int id);
    DeployedFile Insert(DeployedFile data);
    DeployedFile Update(int id, DeployedFile data);
    void Delete(int id);
    void Delete(int[] id);
}
