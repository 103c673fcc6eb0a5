/*
 * Collects timestamped messages while the performance-log setting is on, and writes them to the
 * logger on SaveLogs. Each entry is written with the seconds elapsed since the previous entry. The
 * list is static, so every instance shares one buffer until SaveLogs replaces it.
 */
using Microsoft.Extensions.Logging;
using StatiGen.Core.Models;

namespace StatiGen.Core.Services;

public class PerformanceLoggingService : IPerformanceLoggingService
{
    private static List<PerformanceLog> Logs = new List<PerformanceLog>();
    public PerformanceLoggingService(ILogger<PerformanceLoggingService> logger, ISettingsService settingsService)
    {
        _logger = logger;
        _settingsService = settingsService;
        // Read once at construction, so a later settings change does not affect an existing
        // instance.
        _active = _settingsService.GetAppSettings().Logging.PerformanceLog;
    }

    private readonly bool _active;
    private readonly ILogger<PerformanceLoggingService> _logger;
    private readonly ISettingsService _settingsService;

    public void Log<T>(string message)
    {
        if (!_active)
        {
            return;
        }

        var category = typeof(T).FullName;
        Logs.Add(new()
        {
            Category = category,
            Message = message,
            Ticks = DateTime.Now.Ticks,
        });
    }

    public void SaveLogs()
    {
        if (!_active)
        {
            return;
        }

        long lastTicks = 0;
        foreach (var log in Logs)
        {
            double timeTaken = 0;
            if (lastTicks > 0)
            {
                // Example: entries 10,000,000 ticks apart are 1 second apart and print as 1.00.
                // The first entry has no predecessor and prints 0.00.
                timeTaken = TimeSpan.FromTicks(log.Ticks - lastTicks).TotalSeconds;
            }
            _logger.LogInformation($"StatigenPerformanceLog, Taken: {timeTaken:F}, {log.Category}, {log.Message}");
            lastTicks = log.Ticks;
        }

        Logs = new List<PerformanceLog>();
    }
}
