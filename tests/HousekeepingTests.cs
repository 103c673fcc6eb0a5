/*
 * Integration tests for the housekeeping work, run against the shared booted host: recurring
 * Hangfire jobs, timeouts of stuck builds and deploys, removal of old build, deploy and audit
 * logs, removal of build folders, and performance logging. Each test seeds rows directly through
 * the repositories, back-dating Created where age matters. It then calls the service or job and
 * reads the rows or folders back to see what survived. The whole collection shares one database,
 * so each test uses its own site id or creates its own site through the fixture, and inspects only
 * its own rows.
 */
using Hangfire;
using Hangfire.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using StatiGen.Core.BackgroundTasks;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Repositories;
using StatiGen.Core.Services;
using StatiGen.Core.Store;
using Xunit;

namespace StatiGen.Tests;

/// <summary>
/// Joins the collection that shares one booted host, so these tests see the same database and job
/// storage as the others.
/// </summary>
[Collection("Umbraco")]
public class HousekeepingTests
{
    private readonly UmbracoFixture _fixture;

    public HousekeepingTests(UmbracoFixture fixture) => _fixture = fixture;

    /// <summary>
    /// Creates a page of the default test page type, then a site rooted at it with autoPublish set
    /// to false.
    /// </summary>
    private async Task<Site> SiteAsync(string name) => _fixture.Site((await _fixture.PageAsync(name)).Id, autoPublish: false);

    [Fact]
    public async Task RecurringJobs_AreScheduled_AndRun()
    {
        // The Hangfire storage connection is disposable; it lists the recurring jobs registered at
        // boot.
        using var connection = JobStorage.Current.GetConnection();
        var ids = connection.GetRecurringJobs().Select(x => x.Id).ToList();
        // Only ids with the prefix are compared, sorted, so unrelated recurring jobs don't affect
        // the check, but an added or missing job of this program fails it.
        Assert.Equal(new[] { "statigen-audit-log-clean", "statigen-build-clean-pending", "statigen-build-log-clean", "statigen-deploy-clean-pending", "statigen-deploy-log-clean" },
            ids.Where(x => x.StartsWith("statigen-")).OrderBy(x => x));

        // A row 400 days old for a site id no other test uses; triggering the job enqueues it now
        // instead of waiting for its schedule.
        var old = _fixture.Get<IAuditLogRepository>().Insert(new AuditLog { SiteId = 424242, Action = "Old", Created = DateTime.UtcNow.AddDays(-400) });
        RecurringJob.TriggerJob("statigen-audit-log-clean");

        // The job runs on a Hangfire worker, so the test polls for up to 30 seconds until the old
        // row is gone.
        Assert.True(await UmbracoFixture.WaitFor(() => _fixture.Get<IAuditLogRepository>().GetBySite(424242).All(x => x.Id != old.Id)));
    }

    [Fact]
    public async Task ClearPendingStatus_TimesOutBuildsAndDeploysProcessingForOverAnHour()
    {
        var site = await SiteAsync("Pending status root");
        var builds = _fixture.Get<IBuildRepository>();
        var deploys = _fixture.Get<IDeployRepository>();
        // The builds and deploys are inserted without a Status, and the new ones are expected to
        // read back as processing. The old pair is back-dated two hours, past the one-hour limit
        // the test name states.
        var oldBuild = builds.Insert(new Build { SiteId = site.Id, BuildType = "full", Created = DateTime.UtcNow.AddHours(-2) });
        var newBuild = builds.Insert(new Build { SiteId = site.Id, BuildType = "full" });
        var oldDeploy = deploys.Insert(new Deploy { SiteId = site.Id, BuildId = oldBuild.Id, Created = DateTime.UtcNow.AddHours(-2) });
        var newDeploy = deploys.Insert(new Deploy { SiteId = site.Id, BuildId = newBuild.Id });

        // Both calls are expected to report true.
        Assert.True(_fixture.Get<IBuildService>().ClearPendingStatus());
        Assert.True(_fixture.Get<IDeployService>().ClearPendingStatus());

        Assert.Equal("error", builds.GetById(oldBuild.Id)!.Status);
        Assert.Equal("processing", builds.GetById(newBuild.Id)!.Status);
        Assert.Equal("error", deploys.GetById(oldDeploy.Id)!.Status);
        Assert.Equal("processing", deploys.GetById(newDeploy.Id)!.Status);
        // Each timed-out row also gets an ERROR log entry whose message starts with Timeout, while
        // the fresh rows keep their status.
        Assert.Contains(_fixture.Get<IBuildLogRepository>().GetByBuild(oldBuild.Id), x => x.Level == "ERROR" && x.Message.StartsWith("Timeout"));
        Assert.Contains(_fixture.Get<IDeployLogRepository>().GetByDeploy(oldDeploy.Id), x => x.Level == "ERROR" && x.Message.StartsWith("Timeout"));
    }

    [Fact]
    public async Task DeleteOldDatabaseLogs_RemovesOnlyTheLogsOfOldBuildsAndDeploys()
    {
        var site = await SiteAsync("Old logs root");
        // Ten-day-old rows against a cutoff of 5 in the calls below; with one log per build and
        // per deploy, Single and Empty show exactly which logs went.
        var oldBuild = _fixture.Get<IBuildRepository>().Insert(new Build { SiteId = site.Id, Status = "success", Created = DateTime.UtcNow.AddDays(-10) });
        var newBuild = _fixture.Get<IBuildRepository>().Insert(new Build { SiteId = site.Id, Status = "success" });
        var oldDeploy = _fixture.Get<IDeployRepository>().Insert(new Deploy { SiteId = site.Id, Status = "success", Created = DateTime.UtcNow.AddDays(-10) });
        var newDeploy = _fixture.Get<IDeployRepository>().Insert(new Deploy { SiteId = site.Id, Status = "success" });
        var buildLogs = _fixture.Get<IBuildLogRepository>();
        var deployLogs = _fixture.Get<IDeployLogRepository>();
        foreach (var build in new[] { oldBuild, newBuild })
        {
            buildLogs.Insert(new BuildLog { BuildId = build.Id, Level = "ERROR", Message = "log" });
        }

        foreach (var deploy in new[] { oldDeploy, newDeploy })
        {
            deployLogs.Insert(new DeployLog { DeployId = deploy.Id, Level = "ERROR", Message = "log" });
        }

        _fixture.Get<IBuildLogService>().DeleteOldDatabaseLogs(5);
        _fixture.Get<IDeployLogService>().DeleteOldDatabaseLogs(5);

        // Both logs of each kind were inserted alike, so the only difference between the removed
        // one and the kept one is the age of their build or deploy.
        Assert.Empty(buildLogs.GetByBuild(oldBuild.Id));
        Assert.Single(buildLogs.GetByBuild(newBuild.Id));
        Assert.Empty(deployLogs.GetByDeploy(oldDeploy.Id));
        Assert.Single(deployLogs.GetByDeploy(newDeploy.Id));
    }

    [Fact]
    public void AuditLog_WritesTheRow_AndDeletesOnlyOldRows()
    {
        var auditLogService = _fixture.Get<IAuditLogService>();
        var repository = _fixture.Get<IAuditLogRepository>();
        // Site id 515151 keeps these rows apart from other tests' audit rows.
        var old = repository.Insert(new AuditLog { SiteId = 515151, Action = "Old", Created = DateTime.UtcNow.AddDays(-10) });

        // The arguments land in Action, ActionId, Message and UserId, as the tuple check below
        // shows. The new row survives DeleteOldLogs(5), while the ten-day-old one goes.
        auditLogService.Log(515151, "Test Action", "77", "A message", 5);
        auditLogService.DeleteOldLogs(5);

        var row = Assert.Single(repository.GetBySite(515151));
        Assert.NotEqual(old.Id, row.Id);
        Assert.Equal(("Test Action", "77", "A message", 5), (row.Action, row.ActionId, row.Message, row.UserId));
    }

    [Fact]
    public async Task CleanBuilds_RemovesTheFoldersOutsideTheKeptChain()
    {
        var site = await SiteAsync("Clean builds root");
        var builds = _fixture.Get<IBuildRepository>();
        var store = _fixture.Get<IStore>();
        // Local helper that inserts a build for the site and gives it an empty folder at its store
        // path, so folder existence shows which builds were cleaned.
        Build Build(string type, string status = "success")
        {
            var build = builds.Insert(new Build { SiteId = site.Id, BuildType = type, Status = status });
            store.DirectoryCreate(store.GetBuildPath(build));
            return build;
        }

        // Insertion order sets the chain: firstFull, then two incrementals of which only deployed
        // has a successful deploy, then lastFull, latest and a failed full build.
        var firstFull = Build("full");
        var deployed = Build("incremental");
        var dropped = Build("incremental");
        _fixture.Get<IDeployRepository>().Insert(new Deploy { SiteId = site.Id, BuildId = deployed.Id, Status = "success" });
        var lastFull = Build("full");
        var latest = Build("incremental");
        var failedFull = Build("full", "error"); // a failed full build does not start a new chain

        // CleanBuilds is registered as a hosted service; the test takes the single instance and
        // runs one pass directly with a null argument.
        var cleanBuilds = _fixture.Get<IEnumerable<IHostedService>>().OfType<CleanBuilds>().Single();
        await cleanBuilds.PerformExecuteAsync(null);

        // Only dropped is expected to go: it is neither deployed nor in the chain from lastFull
        // onward. firstFull, which precedes the deployed incremental, stays, as does the failed
        // full build's folder.
        Assert.False(store.DirectoryExists(store.GetBuildPath(dropped)));
        Assert.All(new[] { firstFull, deployed, lastFull, latest, failedFull }, x => Assert.True(store.DirectoryExists(store.GetBuildPath(x))));
    }

    [Fact]
    public void PerformanceLogging_WritesTheEntriesOnlyWhenSwitchedOn()
    {
        // Each service gets its own logger and a settings object whose only value is the
        // PerformanceLog switch, held in memory as True or False.
        PerformanceLoggingService Service(bool active, CapturingLogger logger) => new(logger, new SettingsService(
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["StatiGen:Logging:PerformanceLog"] = active.ToString() }).Build()));

        var on = new CapturingLogger();
        var service = Service(true, on);
        // Two entries give two messages after SaveLogs, in order, each made of the full type name,
        // a comma and the text.
        service.Log<HousekeepingTests>("first step");
        service.Log<HousekeepingTests>("second step");
        service.SaveLogs();
        Assert.Equal(2, on.Messages.Count);
        Assert.Contains("StatiGen.Tests.HousekeepingTests, second step", on.Messages[1]);

        var off = new CapturingLogger();
        service = Service(false, off);
        service.Log<HousekeepingTests>("ignored");
        service.SaveLogs();
        // A fresh switched-on service saves nothing, so entries logged on the switched-off
        // instance are not carried into another one.
        Service(true, off).SaveLogs();
        Assert.Empty(off.Messages);
    }

    /// <summary>
    /// Keeps the formatted text of every call; IsEnabled is true for all levels, so nothing is
    /// filtered, and scopes are ignored.
    /// </summary>
    public class CapturingLogger : ILogger<PerformanceLoggingService>
    {
        public List<string> Messages { get; } = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => Messages.Add(formatter(state, exception));
    }
}
