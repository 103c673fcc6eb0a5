/*
 * Collects build log entries in memory, grouped by build id, and keeps only the levels listed in
 * the LogBuildEvents setting. Callers log through the level helpers or Log, then call SaveLogs to
 * write that build's batch to the repository and empty its buffer. Entries that are never saved
 * exist only in this instance. DeleteOldDatabaseLogs works on stored data instead: it walks every
 * site and its builds and removes the logs of builds older than an age limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Repositories;

namespace StatiGen.Core.Services;

public class BuildLogService : IBuildLogService
{
    private const string LevelImportant = "IMPORTANT";
    private const string LevelInformation = "INFORMATION";
    private const string LevelWarning = "WARNING";
    private const string LevelError = "ERROR";

    private readonly IBuildLogRepository _buildLogRepository;
    private readonly ISiteRepository _siteRepository;
    private readonly IBuildRepository _buildRepository;
    private readonly ISettingsService _settingsService;

    /// <summary>
    /// Pending entries keyed by build id. A build's list is created on its first accepted entry and
    /// is replaced with an empty list after saving.
    /// </summary>
    private Dictionary<int, List<BuildLog>> _logs = new Dictionary<int, List<BuildLog>>();
    private List<string> LogLevels = new List<string>();

    public BuildLogService(IBuildLogRepository buildLogRepository, IBuildRepository buildRepository, ISiteRepository siteRepository, ISettingsService settingsService)
    {
        _buildLogRepository = buildLogRepository;
        _buildRepository = buildRepository;
        _siteRepository = siteRepository;
        _settingsService = settingsService;

        var config = _settingsService.GetAppSettings();
        // The setting is a comma-separated list, so "IMPORTANT, ERROR" becomes ["IMPORTANT",
        // "ERROR"]. Log matches levels exactly and case-sensitively, so a level written here in
        // lower case is never logged.
        config.Logging.LogBuildEvents.Split(',').Select(x => x.Trim()).ToList().ForEach(x => LogLevels.Add(x));
    }

    public void Important(int buildId, string message, int documentId = 0)
    {
        Log(buildId, LevelImportant, message, documentId);
    }

    public void Information(int buildId, string message, int documentId = 0)
    {
        Log(buildId, LevelInformation, message, documentId);
    }

    public void Warning(int buildId, string message, int documentId = 0)
    {
        Log(buildId, LevelWarning, message, documentId);
    }

    public void Error(int buildId, string message, int documentId = 0)
    {
        Log(buildId, LevelError, message, documentId);
    }

    public void Log(int buildId, string level, string message, int documentId = 0)
    {
        if (!LogLevels.Contains(level))
        {
            // Do not log
            return;
        }

        // The list is created lazily here, which is why ClearLogs and SaveLogs must allow a build
        // id that has no entry.
        if (!_logs.ContainsKey(buildId))
        {
            _logs.Add(buildId, new List<BuildLog>());
        }

        _logs[buildId].Add(new BuildLog()
        {
            Level = level,
            BuildId = buildId,
            DocumentId = documentId,
            Message = message
        });
    }

    public void ClearLogs(int buildId)
    {
        if (_logs.ContainsKey(buildId))
        {
            _logs[buildId] = new List<BuildLog>();
        }
    }

    public void SaveLogs(int buildId)
    {
        if (!_logs.ContainsKey(buildId))
        {
            return;
        }

        // Inserts the whole buffered list in one call, then clears it so a later SaveLogs for the
        // same build does not insert those entries again.
        _buildLogRepository.InsertMany(_logs[buildId]);
        ClearLogs(buildId);
    }

    public void DeleteOldDatabaseLogs(int expiryDays = 60)
    {
        // Get a list of sites
        var sites = _siteRepository.GetAll().ToList();
        if (sites.Any())
        {
            foreach (var site in sites)
            {
                // Get a list of each build older than the expiry date (default of 60 days)
                var oldBuilds = _buildRepository.GetBySite(site.Id).Where(x => x.Created < DateTime.UtcNow.AddDays(0 - expiryDays)).ToList();
                if (oldBuilds.Count > 0)
                {
                    foreach (var oldBuild in oldBuilds)
                    {
                        // Get a list of build logs to delete
                        var buildLogs = _buildLogRepository.GetByBuild(oldBuild.Id).Select(x => x.Id).ToList();
                        if (buildLogs.Count > 0)
                        {
                            _buildLogRepository.Delete(buildLogs.ToArray());
                        }
                    }
                }
            }
        }
    }
}
