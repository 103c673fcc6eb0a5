/*
 * Checks that site groups, sites and user-group permissions come back unchanged through their
 * repositories, including the dictionaries and lists a site carries. It also checks that the site
 * service picks the site whose root, or whose multi-site item, lies at or above a given node.
 */
using StatiGen.Core.Models.Data;
using StatiGen.Core.Repositories;
using StatiGen.Core.Services;
using Xunit;

namespace StatiGen.Tests;

[Collection("Umbraco")]
public class DataTests
{
    private readonly UmbracoFixture _fixture;

    public DataTests(UmbracoFixture fixture) => _fixture = fixture;

    [Fact]
    public void SitesGroupsAndPermissions_RoundTripThroughTheirRepositories()
    {
        // The group is inserted first so the site and the permissions can refer to its generated
        // id.
        var group = _fixture.Get<ISiteGroupRepository>().Insert(new SiteGroup { Name = "Data group" });
        var site = _fixture.Get<ISiteRepository>().Insert(new Site
        {
            GroupId = group.Id,
            Name = "Data site",
            Mode = "multi",
            DeployerOptions = new Dictionary<string, string> { ["path"] = "/tmp/out" },
            Transformers = new List<string> { "t1" },
            Assets = new List<string> { "css/site.css" },
            MultiSite = new List<MultiSiteItem> { new() { Id = 5, ContentNodes = new[] { 6, 7 } } },
            PostBuildActions = new List<string> { "a1" },
        });
        // Permissions key groups and sites by their ids as strings.
        var permissions = _fixture.Get<IPermissionRepository>().Insert(new Permissions
        {
            UserGroupId = 42,
            ManagePermissions = true,
            Groups = new Dictionary<string, SiteGroupPermission> { [group.Id.ToString()] = new() { Edit = true } },
            Sites = new Dictionary<string, SitePermission> { [site.Id.ToString()] = new() { Deploy = true } },
        });

        Assert.Equal("Data group", _fixture.Get<ISiteGroupRepository>().GetById(group.Id)!.Name);

        var read = _fixture.Get<ISiteRepository>().GetById(site.Id)!;
        Assert.Equal(group.Id, read.GroupId);
        Assert.Equal("/tmp/out", read.DeployerOptions["path"]);
        Assert.Equal(new[] { "t1" }, read.Transformers);
        Assert.Equal(new[] { "css/site.css" }, read.Assets);
        // Assert.Single also checks that exactly one multi-site item comes back.
        Assert.Equal(new[] { 6, 7 }, Assert.Single(read.MultiSite).ContentNodes);
        Assert.Equal(new[] { "a1" }, read.PostBuildActions);

        var readPermissions = _fixture.Get<IPermissionRepository>().GetByUserGroupId(42)!;
        Assert.Equal(permissions.Id, readPermissions.Id);
        Assert.True(readPermissions.ManagePermissions);
        Assert.True(readPermissions.Groups[group.Id.ToString()].Edit);
        Assert.True(readPermissions.Sites[site.Id.ToString()].Deploy);
    }

    [Fact]
    public async Task GetSiteByNode_FindsTheSiteWhoseRootHoldsTheNode()
    {
        var singleRoot = await _fixture.PageAsync("Single root");
        // Pages below the roots stay unpublished; the lookup reads nodes through the content
        // service, so they are still found.
        var singleChild = await _fixture.PageAsync("Single child", singleRoot.Id, publish: false);
        var multiRoot = await _fixture.PageAsync("Multi root");
        var multiItem = await _fixture.PageAsync("Multi item", multiRoot.Id, publish: false);
        var multiChild = await _fixture.PageAsync("Multi child", multiItem.Id, publish: false);
        var outside = await _fixture.PageAsync("Outside", publish: false);

        var single = _fixture.Site(singleRoot.Id);
        // The multi site's item is multiItem, so only nodes at or below that item match, not the
        // multi root itself.
        var multi = _fixture.Site(multiRoot.Id, "multi", configure: x => x.MultiSite = new List<MultiSiteItem> { new() { Id = multiItem.Id, ContentNodes = new[] { multiItem.Id } } });

        var siteService = _fixture.Get<ISiteService>();
        Assert.Equal(single.Id, siteService.GetSiteByNode(singleChild.Id).Id);
        Assert.Equal(multi.Id, siteService.GetSiteByNode(multiChild.Id).Id);
        // The multi root matches neither rule: SiteRootNode is checked only in single mode, and
        // the root lies above the item. The outside page belongs to no site.
        Assert.Null(siteService.GetSiteByNode(multiRoot.Id));
        Assert.Null(siteService.GetSiteByNode(outside.Id));
    }
}
