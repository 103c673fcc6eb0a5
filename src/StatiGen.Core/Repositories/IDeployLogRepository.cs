/*
 * Data access for deploy log rows tied to a deploy: read, insert one or many, update, and delete
 * by id, by id array or for a whole deploy.
 */
using StatiGen.Core.Models.Data;

namespace StatiGen.Core.Repositories;

public interface IDeployLogRepository
{
    IEnumerable<DeployLog> GetAll();
    IEnumerable<DeployLog> GetByDeploy(int deployId);
    DeployLog? GetById(int id);
    DeployLog Insert(DeployLog data);
    void InsertMany(List<DeployLog> data);
    DeployLog Update(int id, DeployLog data);
    void Delete(int id);
    void Delete(int[] id);
    void DeleteLogsByDeploy(int deployId);
}
