/*
 * Runs as a recurring hosted service that asks the site combiner service to clean up old combined
 * sites for every site group. Each run first checks that Umbraco is fully running and that the
 * server role allows it. It then loads all site groups inside one core scope and completes that
 * scope once every group has been processed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using StatiGen.Core.Repositories;
using StatiGen.Core.Services;
using Umbraco.Cms.Core.Scoping;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Sync;
using Umbraco.Cms.Infrastructure.HostedServices;

namespace StatiGen.Core.BackgroundTasks
{
    /// <summary>
    /// Cleans up old combined sites
    /// </summary>
    public class CleanCombinedSites : RecurringHostedServiceBase
    {
        /// <summary>
        /// Passed to the base class as the period between runs, one hour.
        /// </summary>
        private static TimeSpan HowOftenWeRepeat
        {
            get { return TimeSpan.FromHours(1); }
        }

        /// <summary>
        /// Passed to the base class as the delay before the first run after startup.
        /// </summary>
        private static TimeSpan DelayBeforeWeStart
        {
            get { return TimeSpan.FromMinutes(15); }
        }

        private readonly ICoreScopeProvider _coreScopeProvider;
        private readonly IServerRoleAccessor _serverRoleAccessor;
        private readonly IRuntimeState _runtimeState;
        private readonly ILogger<CleanCombinedSites> _logger;
        private readonly ISiteCombinerService _siteCombinerService;
        private readonly ISiteGroupRepository _siteGroupRepository;

        public CleanCombinedSites(ICoreScopeProvider coreScopeProvider,
            ISiteCombinerService siteCombinerService,
            ILogger<CleanCombinedSites> logger,
            IServerRoleAccessor serverRoleAccessor,
            IRuntimeState runtimeState, ISiteGroupRepository siteGroupRepository) : base(logger, HowOftenWeRepeat,
            DelayBeforeWeStart)
        {
            _coreScopeProvider = coreScopeProvider;
            _siteCombinerService = siteCombinerService;
            _serverRoleAccessor = serverRoleAccessor;
            _runtimeState = runtimeState;
            _siteGroupRepository = siteGroupRepository;
            _logger = logger;
        }

        public override Task PerformExecuteAsync(object state)
        {
            // Any runtime level other than Run, such as boot or upgrade, skips this run entirely.
            if (_runtimeState.Level != Umbraco.Cms.Core.RuntimeLevel.Run)
            {
                return Task.CompletedTask;
            }

            // Unknown and Subscriber roles return early; SchedulingPublisher, Single and any other
            // role fall through to the cleanup.
            switch (_serverRoleAccessor.CurrentServerRole)
            {
                case ServerRole.Unknown:
                    _logger.LogDebug("Does not run on servers with unknown role.");
                    return Task.CompletedTask;
                case ServerRole.Subscriber:
                    _logger.LogDebug("Does not run on subscriber servers.");
                    return Task.CompletedTask;
                case ServerRole.SchedulingPublisher:
                case ServerRole.Single:
                default:
                    break;
            }

            _logger.LogInformation("Clean Combined Sites");

            using ICoreScope scope = _coreScopeProvider.CreateCoreScope();

            // ToList loads the groups once before the loop; an empty result goes straight to the
            // finish log.
            var siteGroups = _siteGroupRepository.GetAll().ToList();
            if (siteGroups.Any())
            {
                foreach (var siteGroup in siteGroups)
                {
                    // Groups are cleaned one after another; an exception here leaves the method
                    // before Complete, so the scope is disposed uncompleted.
                    _siteCombinerService.CleanupOldCombinedSites(siteGroup);

                }
            }
            
            _logger.LogInformation("Finished Clean Combined Sites");

            // Marks the scope as completed; the using declaration disposes it when the method
            // returns.
            scope.Complete();

            return Task.CompletedTask;
        }
    }
}
