/*
 * Data access for pending change records per site. GetByNode finds the record for one node within
 * one site, or returns null.
 */
using StatiGen.Core.Models.Data;

namespace StatiGen.Core.Repositories;

public interface IPendingChangeRepository
{
    IEnumerable<PendingChange> GetAll();
    PendingChange? GetById(int id);
    IEnumerable<PendingChange> GetBySite(int siteId);
    PendingChange? GetByNode(int siteId, int nodeId);
    PendingChange Insert(PendingChange data);
    PendingChange Update(int id, PendingChange data);
    void Delete(int id);
    void Delete(int[] id);
}
