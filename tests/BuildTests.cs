/*
 * Drives the Umbraco content service and StatiGen's build service against a shared fixture. It
 * checks the resulting build records, build folders, pending changes, audit entries and
 * deploy-blocking flags. Builds started by publishing are waited on until the site's nth build
 * leaves 'processing'. Unpublish and delete results are read straight after the call, as are full
 * builds from BuildSite. Each test creates its own root pages and sites with distinct names,
 * giving distinct url segments and separate per-site build counts.
 */
using System.Net;
using System.Net.Sockets;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Repositories;
using StatiGen.Core.Services;
using StatiGen.Core.Store;
using Umbraco.Cms.Core.Models.ContentEditing;
using Umbraco.Cms.Core.Services;
using Xunit;

namespace StatiGen.Tests;

/// <summary>
/// Shares the fixture with the other classes of the 'Umbraco' collection, which xUnit does not run
/// in parallel with one another.
/// </summary>
[Collection("Umbraco")]
public class BuildTests
{
    private readonly UmbracoFixture _fixture;

    public BuildTests(UmbracoFixture fixture) => _fixture = fixture;

    /// <summary>
    /// Builds are used by position, so index 0 is taken as the site's first build, index 1 as its
    /// second, and so on.
    /// </summary>
    private List<Build> Builds(Site site) => _fixture.Get<IBuildRepository>().GetBySite(site.Id).ToList();

    private async Task<Build> NextBuild(Site site, int count)
    {
        // Waits until the build at this index exists and is no longer 'processing', so it returns
        // for 'success' and 'error' alike; a timed-out wait fails the test.
        Assert.True(await UmbracoFixture.WaitFor(() => Builds(site).Count > count && Builds(site)[count].Status != "processing"));
        return Builds(site)[count];
    }

    private string BuildFile(Build build, string path) => _fixture.Get<IStore>().GetBuildPath(build, path);

    /// <summary>
    /// Null when no pending change is recorded for the node on this site.
    /// </summary>
    private string? PendingAction(Site site, int nodeId) => _fixture.Get<IPendingChangeRepository>().GetByNode(site.Id, nodeId)?.Action;

    [Fact]
    public async Task Publish_BuildsThePage_RecordsTheChange_AndRemovesARenamedPagesOldFolder()
    {
        var root = await _fixture.PageAsync("Publish root");
        var site = _fixture.Site(root.Id);
        var page = await _fixture.PageAsync("Publish page", root.Id);

        // Adding a page under the site's root starts an incremental build, recorded as a 'created'
        // pending change and an 'Incremental Build' audit entry tied to the build id.
        var first = await NextBuild(site, 0);
        Assert.Equal(("incremental", "success"), (first.BuildType, first.Status));
        Assert.Contains("Publish page text", File.ReadAllText(BuildFile(first, "publish-root/publish-page/index.html")));
        Assert.Equal("created", PendingAction(site, page.Id));
        Assert.Contains(_fixture.Get<IAuditLogRepository>().GetBySite(site.Id), x => x.Action == "Incremental Build" && x.ActionId == first.Id.ToString());

        var contentService = _fixture.Get<IContentService>();
        // Saving a changed value and publishing all cultures ('*') gives build index 1 and turns
        // the pending change into 'update'.
        page.SetValue("text", "Changed text");
        contentService.Save(page);
        contentService.Publish(page, new[] { "*" });
        var second = await NextBuild(site, 1);
        Assert.Contains("Changed text", File.ReadAllText(BuildFile(second, "publish-root/publish-page/index.html")));
        Assert.Equal("update", PendingAction(site, page.Id));

        // The rename changes the url segment from publish-page to publish-renamed; build index 2
        // must hold the new folder and not the old one.
        page.Name = "Publish renamed";
        contentService.Save(page);
        contentService.Publish(page, new[] { "*" });
        var third = await NextBuild(site, 2);
        Assert.Equal("success", third.Status);
        Assert.True(File.Exists(BuildFile(third, "publish-root/publish-renamed/index.html")));
        Assert.False(Directory.Exists(BuildFile(third, "publish-root/publish-page")));

        // a later build merges the rename's build, and its removal, too
        await _fixture.PageAsync("Publish other", root.Id);
        // Build index 3 is checked for publish-page again, showing that the removal from index 2
        // is carried into the merged folder.
        var fourth = await NextBuild(site, 3);
        Assert.True(File.Exists(BuildFile(fourth, "publish-root/publish-other/index.html")));
        Assert.False(Directory.Exists(BuildFile(fourth, "publish-root/publish-page")));

        // renamed twice between two of its builds: the build removes both old folders, and so do the later ones
        var sites = _fixture.Get<ISiteRepository>();
        // With AutoPublish off this publish starts no build. WaitForJobs lets queued jobs settle,
        // so build index 4 is the one for publish-thrice and spans both renames.
        site.AutoPublish = false;
        sites.Update(site.Id, site);
        page.Name = "Publish twice";
        contentService.Save(page);
        contentService.Publish(page, new[] { "*" });
        Assert.True(await UmbracoFixture.WaitForJobs());
        site.AutoPublish = true;
        sites.Update(site.Id, site);
        page.Name = "Publish thrice";
        contentService.Save(page);
        contentService.Publish(page, new[] { "*" });
        await NextBuild(site, 4);
        await _fixture.PageAsync("Publish last", root.Id);
        var sixth = await NextBuild(site, 5);
        Assert.True(File.Exists(BuildFile(sixth, "publish-root/publish-thrice/index.html")));
        // publish-renamed was the folder before both renames, and build index 5 must still lack
        // it.
        Assert.False(Directory.Exists(BuildFile(sixth, "publish-root/publish-renamed")));

        // renamed to a segment that its parent's segment holds: the page's own old folder is removed
        page.Name = "Publish";
        contentService.Save(page);
        contentService.Publish(page, new[] { "*" });
        var seventh = await NextBuild(site, 6);
        Assert.True(File.Exists(BuildFile(seventh, "publish-root/publish/index.html")));
        Assert.False(Directory.Exists(BuildFile(seventh, "publish-root/publish-thrice")));

        // a renamed page that can't be fetched fails its build, even when its child builds
        await _fixture.PageAsync("Publish child", page.Id);
        // The child's build is index 7, so the failing rename below is index 8.
        await NextBuild(site, 7);
        // Clearing the template leaves the renamed page with nothing to render. Build index 8 ends
        // in 'error', and the site's DeployBlocked flag is set.
        page.TemplateId = null;
        page.Name = "Publish untemplated";
        contentService.Save(page);
        contentService.Publish(page, new[] { "*" });
        Assert.True(await UmbracoFixture.WaitForJobs());
        Assert.Equal("error", Builds(site)[8].Status);
        Assert.True(sites.GetById(site.Id)!.DeployBlocked);

        // renamed where its segment is not in its url (a domain's root): the build keeps the page
        var domainRoot = await _fixture.PageAsync("Publish domain root");
        var domainSite = _fixture.Site(domainRoot.Id);
        // The domain maps the root to /publish-domain on the fixture's base url, so the root's url
        // no longer carries its own name.
        await _fixture.Get<IDomainService>().UpdateDomainsAsync(domainRoot.Key, new DomainsUpdateModel
        {
            Domains = new[] { new DomainModel { DomainName = _fixture.BaseUrl + "/publish-domain", IsoCode = "en-US" } },
        });
        domainRoot.Name = "Publish domain renamed";
        contentService.Save(domainRoot);
        contentService.Publish(domainRoot, new[] { "*" });
        // This is the new site's first build; its folder is publish-domain, taken from the domain
        // path, and holds the renamed page's text.
        var domainBuild = await NextBuild(domainSite, 0);
        Assert.Equal("success", domainBuild.Status);
        Assert.Contains("Publish domain renamed", File.ReadAllText(BuildFile(domainBuild, "publish-domain/index.html")));
    }

    [Fact]
    public async Task Publish_OfARebuildContentType_BlocksDeploys()
    {
        var root = await _fixture.PageAsync("Blocking root");
        var site = _fixture.Site(root.Id);

        // Publishing a page of the statigenTestBlocker content type under the site should turn the
        // site's DeployBlocked flag on, which the test waits for.
        await _fixture.PageAsync("Blocking page", root.Id, alias: "statigenTestBlocker");

        Assert.True(await UmbracoFixture.WaitFor(() => _fixture.Get<ISiteRepository>().GetById(site.Id)!.DeployBlocked));
    }

    [Fact]
    public async Task Unpublish_BuildsARemoval_ThatLaterBuildsKeep()
    {
        var root = await _fixture.PageAsync("Unpublish root");
        var site = _fixture.Site(root.Id);
        await _fixture.PageAsync("Unpublish kept", root.Id);
        await NextBuild(site, 0);
        var page = await _fixture.PageAsync("Unpublish page", root.Id);
        await NextBuild(site, 1);

        // No wait is used here: build index 2 is read at once and must already be a successful
        // 'removal'.
        _fixture.Get<IContentService>().Unpublish(page);

        var removal = Builds(site)[2];
        Assert.Equal(("removal", "success"), (removal.BuildType, removal.Status));
        Assert.Equal("unpublished", PendingAction(site, page.Id));
        Assert.False(Directory.Exists(BuildFile(removal, "unpublish-root/unpublish-page")));

        // each build folder merges the builds since the last full build, removals included
        await _fixture.PageAsync("Unpublish other", root.Id);
        // The kept page, built at index 0, must still be in build index 3's folder, while the page
        // removed at index 2 stays absent.
        var later = await NextBuild(site, 3);
        Assert.True(File.Exists(BuildFile(later, "unpublish-root/unpublish-other/index.html")));
        Assert.True(File.Exists(BuildFile(later, "unpublish-root/unpublish-kept/index.html")));
        Assert.False(Directory.Exists(BuildFile(later, "unpublish-root/unpublish-page")));
    }

    [Fact]
    public async Task Delete_RecordsTheChange_BuildsARemoval_AndRemovesRelationships()
    {
        var root = await _fixture.PageAsync("Delete root");
        var site = _fixture.Site(root.Id);
        var target = await _fixture.PageAsync("Delete target", root.Id);
        await NextBuild(site, 0);
        // Passing link makes this page pick the target, which the relationship repository records
        // from page to target.
        var page = await _fixture.PageAsync("Delete page", root.Id, link: target);
        await NextBuild(site, 1);
        var relationships = _fixture.Get<IContentRelationshipRepository>();
        Assert.Equal(target.Id, relationships.GetByNodeId(page.Id)!.RelatedId);

        // Deleting records a 'delete' change, drops the page's relationship and yields a removal
        // build at index 2, all checked without waiting.
        _fixture.Get<IContentService>().Delete(page);

        Assert.Equal("delete", PendingAction(site, page.Id));
        Assert.Null(relationships.GetByNodeId(page.Id));
        var removal = Builds(site)[2];
        Assert.Equal(("removal", "success"), (removal.BuildType, removal.Status));
        Assert.False(Directory.Exists(BuildFile(removal, "delete-root/delete-page")));
    }

    [Fact]
    public async Task PublishingAPickedPage_RebuildsThePagesThatPickIt()
    {
        var root = await _fixture.PageAsync("Related root");
        var site = _fixture.Site(root.Id);
        var picked = await _fixture.PageAsync("Related picked", root.Id);
        await NextBuild(site, 0);
        var picking = await _fixture.PageAsync("Related picking", root.Id, link: picked);
        await NextBuild(site, 1);

        // Republishing the picked page builds it at index 2 and then the page that picks it at
        // index 3; each audit message names its page id.
        _fixture.Get<IContentService>().Publish(picked, new[] { "*" });

        var pickedBuild = await NextBuild(site, 2);
        var pickingBuild = await NextBuild(site, 3);
        var audit = _fixture.Get<IAuditLogRepository>().GetBySite(site.Id).ToList();
        Assert.Contains(audit, x => x.ActionId == pickedBuild.Id.ToString() && x.Message.Contains($"Page: '{picked.Id}'"));
        Assert.Contains(audit, x => x.ActionId == pickingBuild.Id.ToString() && x.Message.Contains($"Page: '{picking.Id}'"));
    }

    [Fact]
    public async Task BuildSite_Single_BuildsEveryPageTheAssetsAndTheSelectedActions()
    {
        var root = await _fixture.PageAsync("Full root");
        await _fixture.PageAsync("Full child", root.Id);
        // A file in the web root's css folder lets the asset 'css' be copied as a folder to
        // css/site.css in the build.
        Directory.CreateDirectory(Path.Combine(_fixture.ContentRoot, "wwwroot", "css"));
        File.WriteAllText(Path.Combine(_fixture.ContentRoot, "wwwroot", "css", "site.css"), "body {}");
        // With AutoPublish off, creating pages starts no builds, so the full build from BuildSite
        // is the only one. DeployBlocked starts true so the test can show that a successful full
        // build clears it.
        var site = _fixture.Site(root.Id, autoPublish: false, configure: x =>
        {
            x.Assets = new List<string> { "css" };
            x.PostBuildActions = new List<string> { SelectedAction.Id };
            x.DeployBlocked = true;
        });

        var response = _fixture.Get<IBuildService>().BuildSite(site.Id);

        Assert.True(response.Result, response.Message);
        var build = Builds(site).Single();
        Assert.Equal(("full", "success"), (build.BuildType, build.Status));
        Assert.True(File.Exists(BuildFile(build, "full-root/index.html")));
        Assert.True(File.Exists(BuildFile(build, "full-root/full-child/index.html")));
        Assert.True(File.Exists(BuildFile(build, "css/site.css")));
        // SelectedAction records each call as (action, build id, site id); only the action chosen
        // in PostBuildActions may have run for this site.
        Assert.Contains(("SelectedAction", build.Id, site.Id), SelectedAction.Calls);
        Assert.DoesNotContain(SelectedAction.Calls, x => x.Action == "UnselectedAction" && x.SiteId == site.Id);
        Assert.False(_fixture.Get<ISiteRepository>().GetById(site.Id)!.DeployBlocked);

        // only the levels in StatiGen:Logging:LogBuildEvents (IMPORTANT,ERROR) are stored
        var levels = _fixture.Get<IBuildLogRepository>().GetByBuild(build.Id).Select(x => x.Level).Distinct().ToList();
        Assert.Equal(new[] { "IMPORTANT" }, levels);
    }

    [Fact]
    public async Task BuildSite_Multi_BuildsEachItemsContentNodes()
    {
        var root = await _fixture.PageAsync("Multi full root");
        var item = await _fixture.PageAsync("Multi full item", root.Id);
        var content = await _fixture.PageAsync("Multi full content", item.Id);
        await _fixture.PageAsync("Multi full child", content.Id);
        await _fixture.PageAsync("Multi full other", item.Id);
        // Only the item's content node and its descendants are built; multi-full-other is under
        // the item but is not one of its content nodes.
        var site = _fixture.Site(root.Id, "multi", autoPublish: false, configure: x =>
            x.MultiSite = new List<MultiSiteItem> { new() { Id = item.Id, ContentNodes = new[] { content.Id } } });

        var response = _fixture.Get<IBuildService>().BuildSite(site.Id);

        Assert.True(response.Result, response.Message);
        var build = Builds(site).Single();
        Assert.True(File.Exists(BuildFile(build, "multi-full-root/multi-full-item/multi-full-content/index.html")));
        Assert.True(File.Exists(BuildFile(build, "multi-full-root/multi-full-item/multi-full-content/multi-full-child/index.html")));
        Assert.False(Directory.Exists(BuildFile(build, "multi-full-root/multi-full-item/multi-full-other")));
    }

    [Fact]
    public async Task BuildSite_ReportsAnUnknownSiteGroupOrBuilder()
    {
        var root = await _fixture.PageAsync("Error root");
        var buildService = _fixture.Get<IBuildService>();

        // The id 987654 is used here for a site, group or node that does not exist.
        Assert.Equal("Could not find site by site id 987654", buildService.BuildSite(987654).Message);

        var noGroup = _fixture.Site(root.Id, autoPublish: false, configure: x => x.GroupId = 987654);
        var response = buildService.BuildSite(noGroup.Id);
        Assert.False(response.Result);
        Assert.Equal("Could not find site group by group id 987654", response.Message);

        var noBuilder = _fixture.Site(root.Id, autoPublish: false, configure: x => x.Builder = "unknown");
        response = buildService.BuildSite(noBuilder.Id);
        Assert.False(response.Result);
        Assert.Equal("Could not find the builder with identifier 'unknown'", response.Message);
        // An unknown builder still leaves exactly one build record for the site, with status
        // 'error'.
        Assert.Equal("error", Builds(noBuilder).Single().Status);

        var missingAsset = _fixture.Site(root.Id, autoPublish: false, configure: x => x.Assets = new List<string> { "missing.css" });
        response = buildService.BuildSite(missingAsset.Id);
        Assert.False(response.Result);
        Assert.Contains("missing.css", response.Message);
        // A missing asset fails the full build and sets DeployBlocked on the site.
        Assert.True(_fixture.Get<ISiteRepository>().GetById(missingAsset.Id)!.DeployBlocked);

        // The multi item points at a content node that doesn't exist, so no site nodes are found.
        var noNodes = _fixture.Site(root.Id, "multi", autoPublish: false, configure: x =>
            x.MultiSite = new List<MultiSiteItem> { new() { Id = root.Id, ContentNodes = new[] { 987654 } } });
        response = buildService.BuildSite(noNodes.Id);
        Assert.False(response.Result);
        Assert.Contains("Site nodes could not be found.", response.Message);

        // a source that keeps failing is fetched three times, then the build fails
        var failing = new TcpListener(IPAddress.Loopback, 0);
        failing.Start();
        var fetches = 0;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await failing.AcceptTcpClientAsync();
                await client.GetStream().ReadAtLeastAsync(new byte[4096], 1);
                // Counted once at least one byte of a request has arrived, so each connection
                // counts as one fetch.
                Interlocked.Increment(ref fetches);
                await client.GetStream().WriteAsync("HTTP/1.1 500 Internal Server Error\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
            }
        });
        var failingSource = _fixture.Site(root.Id, autoPublish: false, configure: x => x.SourceUrl = $"http://127.0.0.1:{((IPEndPoint)failing.LocalEndpoint).Port}");
        Assert.False(buildService.BuildSite(failingSource.Id).Result);
        // The site holds only its root page, so three fetches are the first attempt plus two
        // retries before the build fails.
        Assert.Equal(3, fetches);
        failing.Stop();
    }
}
