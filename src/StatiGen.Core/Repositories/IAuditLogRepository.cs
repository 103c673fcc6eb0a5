/*
 * Data access for audit log rows: read all or per site, insert singly or in bulk, and delete by id
 * or by age in days.
 */
using StatiGen.Core.Models.Data;

namespace StatiGen.Core.Repositories;

public interface IAuditLogRepository
{
    IEnumerable<AuditLog> GetAll();
    IEnumerable<AuditLog> GetBySite(int siteId);
    AuditLog Insert(AuditLog data);
    void InsertMany(List<AuditLog> data);
    void Delete(int id);
    void Delete(int[] id);
    void DeleteLogsOlderThanDays(int days);
}
