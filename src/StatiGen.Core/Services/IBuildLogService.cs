/*
 * Logs messages against a build id at named levels, optionally tied to a document id. Also saves
 * and clears a build's logs and deletes database logs older than a number of days, 60 by default.
 */
namespace StatiGen.Core.Services;

public interface IBuildLogService
{
    void Important(int buildId, string message, int documentId = 0);
    void Information(int buildId, string message, int documentId = 0);
    void Error(int buildId, string message, int documentId = 0);
    void Warning(int buildId, string message, int documentId = 0);
    void Log(int buildId, string level, string message, int documentId = 0);
    void ClearLogs(int buildId);
    void SaveLogs(int buildId);
    void DeleteOldDatabaseLogs(int expiryDays = 60);
}
