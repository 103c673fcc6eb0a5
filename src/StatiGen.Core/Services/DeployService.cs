/*
 * Starts and runs deployments of a site's latest successful build. Deploy creates a deploy record,
 * logs the start, hands HandleDeploy to a Hangfire background job and returns the new deploy id at
 * once. HandleDeploy reloads the deploy, site and site group, gets deployment actions from the
 * site combiner, and runs the deployer whose Identifier matches the site's Deployer setting. On
 * success it clears the site's pending changes and runs the post-deploy actions, and in both cases
 * it saves the status as success or error. ClearPendingStatus marks deploys stuck in processing
 * for an hour or more as errors.
 */
using System.Linq.Expressions;
using Hangfire;
using StatiGen.Core.Builders;
using StatiGen.Core.Interfaces;
using StatiGen.Core.Models;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Models.Deployment;
using StatiGen.Core.Repositories;
using Umbraco.Cms.Core.Web;

namespace StatiGen.Core.Services;

public class DeployService : IDeployService
{
    private readonly IUmbracoContextFactory _umbracoContextFactory;
    private readonly ISiteRepository _siteRepository;
    private readonly IDeployLogService _deployLogService;
    private readonly IBuildRepository _buildRepository;
    private readonly DeployerCollection _deployerCollection;
    private readonly PostDeployActionCollection _postDeployActionCollection;
    private readonly IDeployRepository _deployRepository;
    private readonly IPendingChangeService _pendingChangeService;
    private readonly ISiteGroupRepository _siteGroupRepository;
    private readonly ISiteCombinerService _siteCombinerService;
    private readonly IAuditLogService _auditLogService;

    public DeployService(IUmbracoContextFactory umbracoContextFactory,
        ISiteRepository siteRepository,
        DeployerCollection deployerCollection,
        PostDeployActionCollection postDeployActionCollection,
        IDeployLogService deployLogService,
        IDeployRepository deployRepository,
        IBuildRepository buildRepository,
        ISiteGroupRepository siteGroupRepository,
        IPendingChangeService pendingChangeService,
        ISiteCombinerService siteCombinerService,
        IAuditLogService auditLogService)
    {
        _umbracoContextFactory = umbracoContextFactory;
        _siteRepository = siteRepository;
        _deployerCollection = deployerCollection;
        _postDeployActionCollection = postDeployActionCollection;
        _deployRepository = deployRepository;
        _buildRepository = buildRepository;
        _siteGroupRepository = siteGroupRepository;
        _deployLogService = deployLogService;
        _pendingChangeService = pendingChangeService;
        _siteCombinerService = siteCombinerService;
        _auditLogService = auditLogService;
    }

    /// <summary>
    /// Returns 0 without creating a deploy record when the site is unknown or has no successful
    /// build. Otherwise it returns the id of the new record.
    /// </summary>
    public int Deploy(int siteId, bool changesOnly = true)
    {
        using (_umbracoContextFactory.EnsureUmbracoContext())
        {
            var site = _siteRepository.GetById(siteId);
            if (site == null)
            {
                return 0;
            }

            var lastBuild = _buildRepository.GetLatestSuccessfulBuild(siteId);
            if (lastBuild == null)
            {
                return 0;
            }


            var deploy = _deployRepository.Insert(new Deploy
            {
                SiteId = site.Id,
                BuildId = lastBuild.Id
            });

            _auditLogService.Log(site.Id, AuditLogService.ActionDeploy, deploy.Id.ToString(), "Starting Deploy for site " + site.Name);

            _deployLogService.Information(deploy.Id, "Starting Deployment");
            // Flushed before the job is queued, so the start entry is stored even if the
            // background job never runs.
            _deployLogService.SaveLogs(deploy.Id);

            // Hangfire stores the method call and its evaluated arguments: here two ids and the
            // flag, not the site object. HandleDeploy must stay public so Hangfire can invoke it.
            BackgroundJob.Enqueue(() => HandleDeploy(site.Id, deploy.Id, changesOnly));

            return deploy.Id;
        }
    }

    /// <summary>
    /// Every failure path logs an error and saves the logs before returning. A missing deployment
    /// or site only writes log entries, while a missing site group or deployer also sets the
    /// deploy's status to error.
    /// </summary>
    public void HandleDeploy(int siteId, int deploymentId, bool changesOnly)
    {
        var deployment = _deployRepository.GetById(deploymentId);
        if (deployment == null)
        {
            _deployLogService.Error(deploymentId, "No deployment found");
            _deployLogService.SaveLogs(deploymentId);
            return;
        }

        var site = _siteRepository.GetById(siteId);
        if (site == null)
        {
            _deployLogService.Error(deploymentId, "Site could not be found");
            _deployLogService.SaveLogs(deploymentId);
            return;
        }

        var siteGroup = _siteGroupRepository.GetById(site.GroupId);
        if (siteGroup == null)
        {
            _deployLogService.Error(deployment.Id, $"Could not load the site group.");
            _deployLogService.SaveLogs(deploymentId);
            deployment.Status = "error";
            _deployRepository.Update(deployment.Id, deployment);
            return;
        }

        _deployLogService.Information(deploymentId, "Starting site combination process..");
        _deployLogService.SaveLogs(deploymentId);
        // Actions are computed before the deployer lookup, so the combination step runs even for a
        // site with no matching deployer.
        var actions = _siteCombinerService.GetDeploymentActions(siteGroup, site, deployment);
        _deployLogService.Information(deploymentId, "Site combination process complete");
        _deployLogService.SaveLogs(deploymentId);

        // Matches by comparing Identifier.ToString() with the site's Deployer string. If several
        // deployers share an identifier, the first one in the collection wins.
        var deployer = _deployerCollection.FirstOrDefault(x => x.Identifier.ToString() == site.Deployer);
        if (deployer == null)
        {
            _deployLogService.Error(deployment.Id, $"No deployer attached to site.");
            _deployLogService.SaveLogs(deploymentId);
            deployment.Status = "error";
            _deployRepository.Update(deployment.Id, deployment);
            return;
        }

        // Blocks the job's thread until RunDeploy finishes, because HandleDeploy itself is
        // synchronous.
        RunDeploy(deployer, site, deployment, actions, changesOnly).GetAwaiter().GetResult();
    }

    private async Task<bool> RunDeploy(IDeployer deployer,
        Site site,
        Deploy deploy,
        List<ActionObject> actions,
        bool changesOnly)
    {
        // Runs the deployer on a thread-pool thread. changesOnly chooses DeployChanges over
        // DeployAll, and the returned bool decides the status.
        return await Task.Run(() =>
        {
            bool result = true;

            if (changesOnly)
            {
                result = deployer.DeployChanges(deploy, site, actions);
            }
            else
            {
                result = deployer.DeployAll(deploy, site, actions);
            }

            if (!result)
            {
                // A failed deploy leaves pending changes in place and runs no post-deploy actions.
                _deployLogService.Information(deploy.Id, "Deployment Failed");
                deploy.Status = "error";
            }
            else
            {
                _deployLogService.Information(deploy.Id, "Deployment Complete");
                deploy.Status = "success";

                // Success, Clear Pending Changes
                _pendingChangeService.Clear(site.Id);

                _deployLogService.Information(deploy.Id,
                    "Post Deployment Action Check");
                if (_postDeployActionCollection.Any())
                {
                    _deployLogService.Information(deploy.Id,
                        "Post Deployment Actions Found");
                    foreach (var action in _postDeployActionCollection)
                    {
                        _deployLogService.Information(deploy.Id,
                            "Post Deployment Run Action " + action.Name + " Start.");
                        // Each action has its own try block, so an action that throws is logged as
                        // an error and the remaining actions still run. The Complete entry is
                        // written either way.
                        try
                        {
                            action.Action(deploy.Id, site);
                        }
                        catch (Exception e)
                        {
                            _deployLogService.Error(deploy.Id,
                                $"Post Deployment Run Action {action.Name} had an Exception {e.Message}.");
                        }

                        _deployLogService.Information(deploy.Id,
                            "Post Deployment Run Action " + action.Name + " Complete.");
                    }
                }
            }

            // The status is saved once, after the deployer and all actions have returned; the
            // buffered logs are saved after that.
            _deployRepository.Update(deploy.Id, deploy);

            _deployLogService.SaveLogs(deploy.Id);
            return result;
        });
    }

    /// <summary>
    /// Anything that has a processing status and is still processing over an hour
    /// should be considered having a issue and marked as an error
    /// </summary>
    /// <returns></returns>
    public bool ClearPendingStatus()
    {
        // Example: at 12:00 UTC, a processing deploy created at 10:59 is marked as an error, while
        // one created at 11:30 is kept. The method always returns true.
        var pendingItems = _deployRepository.GetAll()
            .Where(x => x.Status == "processing")
            .Where(x => x.Created <= DateTime.UtcNow.AddHours(-1))
            .ToList();

        foreach (var item in pendingItems)
        {
            item.Status = "error";

            _deployRepository.Update(item.Id, item);
            _deployLogService.Error(item.Id, "Timeout occured. Scheduled cleanup marking this as incomplete");
            _deployLogService.SaveLogs(item.Id);
        }

        return true;
    }
}
