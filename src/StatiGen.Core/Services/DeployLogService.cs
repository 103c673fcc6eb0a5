/*
 * Buffers deploy log entries in memory per deploy id and writes them to the log repository in
 * batches. Information, Warning and Error all go through Log, which appends to that deploy's list.
 * SaveLogs inserts the list and then empties it, so entries written after a save go into the next
 * batch. DeleteOldDatabaseLogs works only on stored rows, removing the logs of each site's deploys
 * older than the expiry.
 */
using StatiGen.Core.Builders;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Repositories;

namespace StatiGen.Core.Services;

public class DeployLogService : IDeployLogService
{
    private const string LevelInformation = "INFORMATION";
    private const string LevelWarning = "WARNING";
    private const string LevelError = "ERROR";

    /// <summary>
    /// Keyed by deploy id. Entries live only in this instance until SaveLogs writes them, so
    /// entries that are never saved are never stored.
    /// </summary>
    private Dictionary<int, List<DeployLog>> _logs = new();

    private readonly IDeployLogRepository _deployLogRepository;
    private readonly IDeployRepository _deployRepository;
    private readonly ISiteRepository _siteRepository;

    public DeployLogService(IDeployLogRepository deployLogRepository, ISiteRepository siteRepository, IDeployRepository deployRepository)
    {
        _deployLogRepository = deployLogRepository;
        _siteRepository = siteRepository;
        _deployRepository = deployRepository;
    }

    public void Information(int deployId, string message, int documentId = 0)
    {
        Log(deployId, LevelInformation, message, documentId);
    }

    public void Warning(int deployId, string message, int documentId = 0)
    {
        Log(deployId, LevelWarning, message, documentId);
    }

    public void Error(int deployId, string message, int documentId = 0)
    {
        Log(deployId, LevelError, message, documentId);
    }

    /// <summary>
    /// The list for a deploy id is created on its first entry. A documentId of 0 is the default
    /// when an entry is not tied to a document.
    /// </summary>
    public void Log(int deployId, string level, string message, int documentId = 0)
    {
        if (!_logs.ContainsKey(deployId))
        {
            _logs.Add(deployId, new List<DeployLog>());
        }

        _logs[deployId].Add(new DeployLog
        {
            Level = level,
            DeployId = deployId,
            DocumentId = documentId,
            Message = message
        });
    }

    /// <summary>
    /// Replaces the list rather than removing the key. An id that was never logged is left alone.
    /// </summary>
    public void ClearLogs(int deployId)
    {
        if (_logs.ContainsKey(deployId))
        {
            _logs[deployId] = new List<DeployLog>();
        }
    }

    /// <summary>
    /// Does nothing when no entries were logged for the id.
    /// </summary>
    public void SaveLogs(int deployId)
    {
        // Save logs to DB
        if (_logs.ContainsKey(deployId))
        {
            _deployLogRepository.InsertMany(_logs[deployId]);

            // Clear the buffer after inserting them in the DB
            ClearLogs(deployId);
        }
    }

    // Delete all logs that are older than $expiryDays
    public void DeleteOldDatabaseLogs(int expiryDays = 60)
    {
        var sites = _siteRepository.GetAll().ToList();
        if (sites.Any())
        {
            foreach (var site in sites)
            {
                // Example: with the default 60, a deploy created 61 days before the current UTC
                // time is selected, and one created 59 days before is kept. Only the log rows of
                // selected deploys are deleted; the deploy rows stay.
                var deploys = _deployRepository
                    .GetBySite(site.Id)
                    .Where(x => x.Created < DateTime.UtcNow.AddDays(0 - expiryDays))
                    .ToList();

                if (deploys != null && deploys.Count > 0)
                {
                    foreach (var deploy in deploys)
                    {
                        var logIds = _deployLogRepository.GetByDeploy(deploy.Id).Select(x => x.Id).ToList();
                        if (logIds != null && logIds.Count > 0)
                        {
                            _deployLogRepository.Delete(logIds.ToArray<int>());
                        }
                    }
                }
            }
        }
    }
}
