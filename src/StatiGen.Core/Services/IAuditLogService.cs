/*
 * Records audit entries per site and deletes entries older than a given number of days.
 */
namespace StatiGen.Core.Services;

public interface IAuditLogService
{
    void Log(int siteId, string action, string actionId, string message, int userId = -100);

    void DeleteOldLogs(int days);
}
