/*
 * Data access for permission records, each of which can be found by its own id or by a user group
 * id.
 */
using StatiGen.Core.Models.Data;

namespace StatiGen.Core.Repositories;

public interface IPermissionRepository
{
    IEnumerable<Permissions> GetAll();
    Permissions? GetByUserGroupId(int id);
    Permissions? GetById(int id);
    Permissions Insert(Permissions data);
    Permissions Update(int id, Permissions data);
    void Delete(int id);
    void Delete(int[] id);
}
