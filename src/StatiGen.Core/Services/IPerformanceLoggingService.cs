/*
 * Logs messages tagged by a generic type parameter and saves the collected logs.
 */
namespace StatiGen.Core.Services;

public interface IPerformanceLoggingService
{
    void Log<T>(string message);
    void SaveLogs();
}
