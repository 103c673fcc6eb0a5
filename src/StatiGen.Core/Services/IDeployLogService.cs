/*
 * Logs messages against a deploy id at information, error or warning level, with save and clear
 * operations and deletion of database logs older than 60 days by default.
 */
namespace StatiGen.Core.Services;

public interface IDeployLogService
{
    void Information(int deployId, string message, int documentId = 0);
    void Error(int deployId, string message, int documentId = 0);
    void Warning(int deployId, string message, int documentId = 0);
    void Log(int deployId, string level, string message, int documentId = 0);
    void ClearLogs(int buildId);
    void SaveLogs(int buildId);
    void DeleteOldDatabaseLogs(int expiryDays = 60);
}
