/*
 * Data access for build log rows tied to a build: read, insert one or many, update, and delete by
 * id, by id array or for a whole build.
 */
using StatiGen.Core.Models.Data;

namespace StatiGen.Core.Repositories;

public interface IBuildLogRepository
{
    IEnumerable<BuildLog> GetAll();
    IEnumerable<BuildLog> GetByBuild(int buildId);
    BuildLog? GetById(int id);
    BuildLog Insert(BuildLog data);
    void InsertMany(List<BuildLog> data);
    BuildLog Update(int id, BuildLog data);
    void Delete(int id);
    void Delete(int[] id);
    void DeleteLogsByBuild(int buildId);
}
