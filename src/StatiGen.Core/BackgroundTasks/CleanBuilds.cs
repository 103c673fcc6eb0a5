using Microsoft.Extensions.Logging;
using StatiGen.Core.Repositories;
using StatiGen.Core.Store;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Scoping;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Sync;
using Umbraco.Cms.Infrastructure.HostedServices;

namespace StatiGen.Core.BackgroundTasks;

/// <summary>
/// Hourly background job that deletes build folders a site no longer needs. Build records are left
/// in place; only their folders are cleaned.
/// </summary>
public class CleanBuilds : RecurringHostedServiceBase
{
    private readonly ICoreScopeProvider _coreScopeProvider;
    private readonly IServerRoleAccessor _serverRoleAccessor;
    private readonly IRuntimeState _runtimeState;
    private readonly ILogger<CleanBuilds> _logger;
    private readonly ISiteRepository _siteRepository;
    private readonly IDeployRepository _deployRepository;
    private readonly IBuildRepository _buildRepository;
    private readonly IStore _store;


    /// <summary>
    /// These are static because they are passed to the base constructor before any instance field
    /// is set. The first run comes 30 minutes after start, then one every hour.
    /// </summary>
    private static TimeSpan HowOftenWeRepeat => TimeSpan.FromHours(1);
    private static TimeSpan DelayBeforeWeStart => TimeSpan.FromMinutes(30);

    public CleanBuilds(
        ICoreScopeProvider coreScopeProvider,
        ILogger<CleanBuilds> logger,
        ISiteRepository siteRepository,
        IBuildRepository buildRepository,
        IDeployRepository deployRepository,
        IStore store,
        IServerRoleAccessor serverRoleAccessor,
        IRuntimeState runtimeState)
        : base(logger, HowOftenWeRepeat, DelayBeforeWeStart)
    {
        _coreScopeProvider = coreScopeProvider;
        _logger = logger;
        _siteRepository = siteRepository;
        _buildRepository = buildRepository;
        _deployRepository = deployRepository;
        _store = store;
        _serverRoleAccessor = serverRoleAccessor;
        _runtimeState = runtimeState;
    }

    /// <summary>
    ///     Runs the background task that removes build folders no longer needed for each site
    /// </summary>
    /// <returns></returns>
    public override Task PerformExecuteAsync(object state)
    {
        // We need to ensure Umbraco is running.
        if (_runtimeState.Level != RuntimeLevel.Run)
        {
            // Skips the work while Umbraco is not fully running, such as during install or
            // upgrade.
            return Task.CompletedTask;
        }

        // Only Unknown and Subscriber roles are skipped; every other role goes on to run the
        // clean.
        switch (_serverRoleAccessor.CurrentServerRole)
        {
            case ServerRole.Unknown:
                _logger.LogDebug("Does not run on servers with unknown role.");
                return Task.CompletedTask;
            case ServerRole.Subscriber:
                _logger.LogDebug("Does not run on subscriber servers.");
                return Task.CompletedTask;
        }

        _logger.LogInformation("Clean Builds");

        // get all the sites
        using ICoreScope scope = _coreScopeProvider.CreateCoreScope();

        // get all the sites we currently have
        List<Models.Data.Site> sites = _siteRepository.GetAll().ToList();
        if (sites.Any())
        {
            foreach (Models.Data.Site? site in sites)
            {
                CleanSiteBuilds(site);
            }
        }

        // Completing after all sites commits the single scope. An exception before this leaves the
        // scope uncompleted, but folders already cleaned stay deleted.
        scope.Complete();

        return Task.CompletedTask;
    }

    private void CleanSiteBuilds(Models.Data.Site site)
    {
        _logger.LogInformation("Starting build clean for site '" + site.Name + "'");

        // Build ids to keep. The two queries can return the same id twice, which is harmless
        // because only membership is checked.
        var siteBuilds = new List<int>();

        // first get the build id that was last published
        Models.Data.Deploy? lastDeployed = _deployRepository.GetLastDeployed(site.Id);
        // With no deployment, only the builds since the last full build are kept.
        if (lastDeployed != null)
        {
            // this could return the builds that are in-between the last full build and the last published build
            IEnumerable<int> lastDeployedBuilds =
                _buildRepository.GetSuccessfulSiteBuildsFromLastFullUntilBuildId(site.Id, lastDeployed.BuildId)
                    .Select(x => x.Id);
            siteBuilds.AddRange(lastDeployedBuilds);
        }
        else
        {
            _logger.LogInformation("No available deployments for this site '" + site.Name +
                                   "', so could not get the last deployed build id");
        }

        // incase the last deployment isn't the last build, get all the latest builds since the last full build, we don't want to delete anything after that
        IEnumerable<int> latestBuilds = _buildRepository.GetSiteBuildsSinceLastFull(site.Id).Select(x => x.Id);
        // For example, if the last deployed build is 12 and builds 13 and 14 came after the latest
        // full build, both sets are kept and every other build of the site loses its folder.
        siteBuilds.AddRange(latestBuilds);


        List<Models.Data.Build>? builds = _buildRepository.GetBySite(site.Id).ToList();
        foreach (Models.Data.Build build in builds)
        {
            // This scans the keep list once for each build.
            if (!siteBuilds.Any(x => x == build.Id))
            {
                var path = _store.GetSitePath(site, "builds/" + build.Id);
                // Skips builds whose folder is already gone, such as ones cleaned on an earlier
                // run.
                if (_store.DirectoryExists(path))
                {
                    _store.CleanPath(path);
                }
            }
        }

        _logger.LogInformation("Finished build clean for site '" + site.Name + "'");
    }
}
