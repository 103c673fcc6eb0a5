/*
 * Runs full builds and deploys through the services and checks what the folder deployer writes
 * under each site's 'path' option, what it logs, and the deployed-file and pending-change records
 * around it. Each deploy is polled by id until it leaves 'processing'. One site is followed from a
 * first deploy through an unchanged redeploy, a forced full redeploy and a removal. Further cases
 * cover refusals and failures, and the listing of pending pages and files.
 */
using StatiGen.Core.Builders;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Repositories;
using StatiGen.Core.Services;
using Umbraco.Cms.Core.Services;
using Xunit;

namespace StatiGen.Tests;

[Collection("Umbraco")]
public class DeployTests
{
    private readonly UmbracoFixture _fixture;

    public DeployTests(UmbracoFixture fixture) => _fixture = fixture;

    private async Task<Deploy> Deployed(int deployId)
    {
        // Deploy returns 0 when it refuses to start, so a deploy worth waiting on has a positive
        // id.
        Assert.True(deployId > 0);
        var deploys = _fixture.Get<IDeployRepository>();
        Assert.True(await UmbracoFixture.WaitFor(() => deploys.GetById(deployId)!.Status != "processing"));
        return deploys.GetById(deployId)!;
    }

    private List<string> Logs(Deploy deploy) => _fixture.Get<IDeployLogRepository>().GetByDeploy(deploy.Id).Select(x => x.Message).ToList();

    /// <summary>
    /// Maps a build-relative path to where the folder deployer writes it for the site.
    /// </summary>
    private static string Target(Site site, string path) => Path.Combine(site.DeployerOptions[FolderDeployer.OptionPath], path);

    [Fact]
    public async Task Deploy_CopiesTheCombinedBuilds_AndThenOnlyTheChanges()
    {
        var root = await _fixture.PageAsync("Deploy root");
        var child = await _fixture.PageAsync("Deploy child", root.Id);
        var otherRoot = await _fixture.PageAsync("Deploy other root");
        var site = _fixture.Site(root.Id, autoPublish: false);
        // Both sites share one group, and the first deploy writes the other site's root page as
        // well, since the group's builds are combined.
        var other = _fixture.Site(otherRoot.Id, autoPublish: false, configure: x => x.GroupId = site.GroupId);
        var buildService = _fixture.Get<IBuildService>();
        var deployService = _fixture.Get<IDeployService>();
        Assert.True(buildService.BuildSite(site.Id).Result);
        Assert.True(buildService.BuildSite(other.Id).Result);
        // Marks the child as updated so the first deploy has a pending change to clear.
        _fixture.Get<IPendingChangeService>().Updated(site.Id, child.Id);

        var first = await Deployed(deployService.Deploy(site.Id));

        Assert.Equal("success", first.Status);
        Assert.Contains("Deploy child text", File.ReadAllText(Target(site, "deploy-root/deploy-child/index.html")));
        Assert.True(File.Exists(Target(site, "deploy-other-root/index.html")));
        Assert.Contains("Deployed 'deploy-root/deploy-child/index.html'", Logs(first));
        var deployedFiles = _fixture.Get<IDeployedFileRepository>();
        Assert.NotEmpty(deployedFiles.GetBySiteAndPath(site.Id, "deploy-root/index.html")!.Checksum);
        Assert.Empty(_fixture.Get<IPendingChangeRepository>().GetBySite(site.Id));
        Assert.Contains(("SelectedAction", first.Id, site.Id), SelectedAction.Calls);
        Assert.Contains(_fixture.Get<IAuditLogRepository>().GetBySite(site.Id), x => x.Action == AuditLogService.ActionDeploy && x.ActionId == first.Id.ToString());

        // A second deploy with nothing new writes no file, as every file matches what was recorded
        // as deployed.
        var unchanged = await Deployed(deployService.Deploy(site.Id));
        Assert.Equal("success", unchanged.Status);
        Assert.DoesNotContain(Logs(unchanged), x => x.StartsWith("Deployed"));

        // Passing false deploys every file, so the unchanged child page is written again.
        var all = await Deployed(deployService.Deploy(site.Id, false));
        Assert.Contains("Deployed 'deploy-root/deploy-child/index.html'", Logs(all));

        // Unpublishing the child and rebuilding yields a removal that deletes its index.html and
        // the matching deployed-file record.
        _fixture.Get<IContentService>().Unpublish(child);
        Assert.True(buildService.BuildSite(site.Id).Result);
        var removal = await Deployed(deployService.Deploy(site.Id));
        Assert.Contains("Removed 'deploy-root/deploy-child/index.html'", Logs(removal));
        Assert.False(File.Exists(Target(site, "deploy-root/deploy-child/index.html")));
        Assert.Null(deployedFiles.GetBySiteAndPath(site.Id, "deploy-root/deploy-child/index.html"));
    }

    [Fact]
    public async Task Deploy_ReportsAMissingSiteBuildDeployerOrPath()
    {
        var root = await _fixture.PageAsync("Deploy error root");
        var deployService = _fixture.Get<IDeployService>();
        var buildService = _fixture.Get<IBuildService>();

        Assert.Equal(0, deployService.Deploy(987654));
        // A site with no builds yet is refused with 0 as well.
        Assert.Equal(0, deployService.Deploy(_fixture.Site(root.Id, autoPublish: false).Id));

        // Without a deployer a deploy is still recorded, but it ends in 'error'.
        var noDeployer = _fixture.Site(root.Id, autoPublish: false, configure: x => x.Deployer = null);
        Assert.True(buildService.BuildSite(noDeployer.Id).Result);
        var deploy = await Deployed(deployService.Deploy(noDeployer.Id));
        Assert.Equal("error", deploy.Status);
        Assert.Contains("No deployer attached to site.", Logs(deploy));

        // Clearing the options reaches FolderDeployer's check for the 'path' option, whose message
        // lands in the deploy log.
        var noPath = _fixture.Site(root.Id, autoPublish: false, configure: x => x.DeployerOptions.Clear());
        Assert.True(buildService.BuildSite(noPath.Id).Result);
        deploy = await Deployed(deployService.Deploy(noPath.Id));
        Assert.Equal("error", deploy.Status);
        Assert.Contains("The deployer option 'path' is missing", Logs(deploy));
    }

    [Fact]
    public async Task PendingChanges_ListPagesAndTheFilesToDeploy()
    {
        var root = await _fixture.PageAsync("Pending root");
        var kept = await _fixture.PageAsync("Pending kept", root.Id);
        var gone = await _fixture.PageAsync("Pending gone", root.Id);
        var site = _fixture.Site(root.Id, autoPublish: false);
        var buildService = _fixture.Get<IBuildService>();
        Assert.True(buildService.BuildSite(site.Id).Result);
        // The first deploy records every built file, which later builds are compared against.
        await Deployed(_fixture.Get<IDeployService>().Deploy(site.Id));

        var contentService = _fixture.Get<IContentService>();
        kept.SetValue("text", "Kept changed");
        contentService.Save(kept);
        contentService.Publish(kept, new[] { "*" });
        contentService.Delete(gone);
        await _fixture.PageAsync("Pending new", root.Id);
        var pendingChangeService = _fixture.Get<IPendingChangeService>();
        pendingChangeService.Updated(site.Id, kept.Id);
        pendingChangeService.Deleted(site.Id, gone.Id);
        Assert.True(buildService.BuildSite(site.Id).Result);

        // Each change carries the page's name and url; the deleted node has no page to name, so
        // its name is 'N/A'.
        var changes = pendingChangeService.GetChanges(site.Id).ToList();
        Assert.Contains(changes, x => x.NodeId == kept.Id && x.PageName == "Pending kept" && x.PageUrl == "/pending-root/pending-kept/" && x.Action == "update");
        Assert.Contains(changes, x => x.NodeId == gone.Id && x.PageName == "N/A" && x.Action == "delete");

        // Files are compared between the latest build and what was deployed: the new page's file
        // is created, the changed page's updated and the deleted page's removed.
        var files = _fixture.Get<IDeployedFileService>().GetPendingChanges(site);
        Assert.Equal(new[] { "pending-root/pending-new/index.html" }, files.Created);
        Assert.Equal(new[] { "pending-root/pending-kept/index.html" }, files.Updated);
        Assert.Equal(new[] { "pending-root/pending-gone/index.html" }, files.Deleted);
    }
}
