using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Migrations;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Infrastructure.Migrations;
using Umbraco.Cms.Infrastructure.Migrations.Upgrade;
using Umbraco.Cms.Infrastructure.Scoping;
using StatiGen.Core.Migrations;

namespace StatiGen.Core.Components;

/// <summary>
/// Runs the StatiGen migration plan once Umbraco reaches the Run level; shutdown has nothing to
/// release.
/// </summary>
public class StatigenComponent : Umbraco.Cms.Core.Composing.IAsyncComponent
{
    private readonly IScopeProvider _scopeProvider;
    private readonly IMigrationPlanExecutor _migrationPlanExecutor;
    private readonly IKeyValueService _keyValueService;
    private readonly IRuntimeState _runtimeState;

    public StatigenComponent(
        IScopeProvider scopeProvider,
        IMigrationPlanExecutor migrationPlanExecutor,
        IKeyValueService keyValueService,
        IRuntimeState runtimeState)
    {
        _scopeProvider = scopeProvider;
        _migrationPlanExecutor = migrationPlanExecutor;
        _keyValueService = keyValueService;
        _runtimeState = runtimeState;
    }

    /// <summary>
    /// Each migration checks for its table or column first, so a step run again on a database that
    /// already has it only logs and skips.
    /// </summary>
    public async Task InitializeAsync(bool isRestarting, CancellationToken cancellationToken)
    {
        // Ensure we are NOT in an install process, but we are actually installed, we could be
        // booting up pending packaging migrations, those will get executed by the Upgrader
        // we need to ensure they execute first before executing any of our own code that might
        // be reliant on the tables it is creating.
        if (_runtimeState.Level < RuntimeLevel.Run)
        {
            return;
        }

        // Create a migration plan for a specific project/feature
        // We can then track that latest migration state/step for this project/feature

        // upgrade MIGRATIONS
        // add new migrations to the END of the list to re-use a single database
        // but DON'T TOUCH EXISTING ONES, but once..

        var migrationPlan = new MigrationPlan("StatiGen");

        // This is the steps we need to take
        // Each step in the migration adds a unique value
        migrationPlan.From(string.Empty)
            .To<CreateSiteTable>("site-table")
            .To<CreateBuildTable>("build-table")
            .To<CreateBuildLogTable>("build-log-table")
            .To<CreateDeployTable>("deploy-table")
            .To<CreateDeployLogTable>("deploy-log-table")
            .To<CreateDeployedFileTable>("deployed-files-table")
            .To<CreateContentRelationshipTable>("content-relationship-table")
            .To<CreatePendingChangeTable>("pending-change-table")
            .To<SiteTableAddExtendedBuildActions>("build-actions")
            .To<SiteTableAddSourceUrl>("source-url")
            .To<SiteTableAddSiteDeployBlocked>("deploy-block-support")
            .To<SiteTableAddSiteRootNode>("add-site-root-node")
            .To<SiteTableAddBuildMode>("add-build-mode")
            .To<SiteGroupSupport>("site-group-support")
            .To<DeployTableAddBuildId>("deploy-table-build-id")
            .To<BuildTableAddBuildType>("build-table-build-type")
            .To<CreatePermissionsTable>("create-permissions-table")
            .To<UpdateLogTableMessageLength>("update-log-table-message-length")
            .To<CreateAuditLogTable>("create-audit-log-table")
        ;

        // go!
        var upgrader = new Upgrader(migrationPlan);
        // Progress is stored under the plan name, so on later boots only steps after the last
        // recorded key run. The plan name and step keys must stay unchanged, and new steps go at
        // the end.
        await upgrader.ExecuteAsync(_migrationPlanExecutor, _scopeProvider, _keyValueService);
    }

    /// <summary>
    /// Nothing to release on shutdown.
    /// </summary>
    public Task TerminateAsync(bool isRestarting, CancellationToken cancellationToken)
        => Task.CompletedTask;
}
