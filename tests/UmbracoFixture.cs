/*
 * Boots one Umbraco web host in-process for the whole test collection and gives tests its services
 * and helpers. InitializeAsync picks a free loopback port, makes a temporary content root with an
 * empty SQLite file, and layers test settings over appsettings.json. It then registers the
 * recording post-build and post-deploy actions, boots Umbraco and starts listening at BaseUrl,
 * which each site uses as its source URL. PageTypeAsync, PageAsync and Site create the content and
 * site rows tests need, and Site first waits for pending Hangfire jobs. Test parallelization is
 * off for the assembly, so tests never use the shared host at the same time.
 */
using System.Net;
using System.Net.Sockets;
using Hangfire;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using StatiGen.Core.Builders;
using StatiGen.Core.Extensions;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Repositories;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StatiGen.Tests;

/// <summary>
/// Test classes marked with Collection("Umbraco") share the single fixture instance made for this
/// definition.
/// </summary>
[CollectionDefinition("Umbraco")]
public class UmbracoCollection : ICollectionFixture<UmbracoFixture>
{
}

/// <summary>
///     One Umbraco site for the whole test run, booted like host/Program.cs, on a temp content root and a free loopback port.
/// </summary>
public sealed class UmbracoFixture : IAsyncLifetime
{
    public const string PageType = "statigenTestPage";

    public WebApplication App { get; private set; } = null!;
    /// <summary>
    /// Created when the fixture is constructed, before InitializeAsync, so the folder exists for
    /// the database path built below.
    /// </summary>
    public string ContentRoot { get; } = Directory.CreateTempSubdirectory("statigen-tests-").FullName;
    public string BaseUrl { get; private set; } = string.Empty;

    /// <summary>
    /// Resolves from the running app's root provider and throws if the service is not registered;
    /// App is only set once InitializeAsync has run.
    /// </summary>
    public T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        // Binding to port 0 lets the operating system choose a free port; the listener is stopped
        // again so the web host can bind that port through UseUrls.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        var dataPath = Path.Combine(ContentRoot, "umbraco", "Data");
        Directory.CreateDirectory(dataPath);
        Directory.CreateDirectory(Path.Combine(ContentRoot, "wwwroot"));
        // An empty database file is created and closed at once, before boot.
        System.IO.File.Create(Path.Combine(dataPath, "Umbraco.sqlite.db")).Dispose();

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = ContentRoot,
            WebRootPath = Path.Combine(ContentRoot, "wwwroot"),
        });
        // appsettings.json comes from the test output folder; the in-memory values added after it
        // override matching keys, because later configuration sources win.
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
        // The connection string points at the temp file and the application URL at the chosen
        // port, and statigenTestBlocker is listed for rebuild on published content type.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:umbracoDbDSN"] = $"Data Source={dataPath}/Umbraco.sqlite.db;Foreign Keys=True;Pooling=True",
            ["Umbraco:CMS:WebRouting:UmbracoApplicationUrl"] = BaseUrl,
            ["StatiGen:RebuildOnPublishedContentType:0"] = "statigenTestBlocker",
            ["StatiGen:Logging:LogBuildEvents"] = "IMPORTANT,ERROR",
            ["Umbraco:CMS:Global:HideTopLevelNodeFromPath"] = "false",
        });
        builder.WebHost.UseUrls(BaseUrl);

        // MVC looks for controllers from the entry assembly, which is the test runner here
        builder.Services.AddMvc()
            .AddApplicationPart(typeof(Umbraco.Cms.Web.Common.Controllers.RenderController).Assembly)
            .AddApplicationPart(typeof(Umbraco.Cms.Web.Website.Controllers.SurfaceController).Assembly);
        var umbracoBuilder = builder.CreateUmbracoBuilder()
            .AddBackOffice()
            .AddWebsite()
            .AddComposers();
        // handed in as a site developer would
        umbracoBuilder.StatiGenPostBuildActions().Append<SelectedAction>().Append<UnselectedAction>();
        // Post-deploy gets only SelectedAction, while post-build gets both actions.
        umbracoBuilder.StatiGenPostDeployActions().Append<SelectedAction>();
        // Runs before builder.Build() so the Umbraco registrations reach the service collection in
        // time.
        umbracoBuilder.Build();

        App = builder.Build();
        // Umbraco is booted before the middleware and endpoints are added, and StartAsync comes
        // last.
        await App.BootUmbracoAsync();
        App.UseUmbraco()
            .WithMiddleware(u =>
            {
                u.UseBackOffice();
                u.UseWebsite();
            })
            .WithEndpoints(u =>
            {
                u.UseBackOfficeEndpoints();
                u.UseWebsiteEndpoints();
            });
        // Starts listening without blocking, so tests run while the host serves requests.
        await App.StartAsync();
    }

    /// <summary>
    ///     A page type (with a template that renders its name and text, a text and a content picker property),
    ///     made once per alias
    /// </summary>
    public async Task<IContentType> PageTypeAsync(string alias = PageType)
    {
        var contentTypeService = Get<IContentTypeService>();
        // The lookup by alias means each page type is made once for the whole run, since all tests
        // share one database.
        var existing = contentTypeService.Get(alias);
        if (existing != null)
        {
            return existing;
        }

        // The template renders the page name and its text property; the created template is taken
        // from the operation's result.
        var template = (await Get<ITemplateService>().CreateAsync(alias, alias,
            "@using Umbraco.Extensions\n@inherits Umbraco.Cms.Web.Common.Views.UmbracoViewPage\n<html><body><h1>@Model.Name</h1><p>@Model.Value(\"text\")</p></body></html>",
            Constants.Security.SuperUserKey)).Result;
        var dataTypeService = Get<IDataTypeService>();
        var shortStringHelper = Get<IShortStringHelper>();
        var contentType = new ContentType(shortStringHelper, -1) { Alias = alias, Name = alias, AllowedAsRoot = true };
        // The property editors come from the built-in text string and content picker data types,
        // found by their fixed keys.
        contentType.AddPropertyType(new PropertyType(shortStringHelper, (await dataTypeService.GetAsync(Constants.DataTypes.Guids.TextstringGuid))!, "text") { Name = "Text" });
        contentType.AddPropertyType(new PropertyType(shortStringHelper, (await dataTypeService.GetAsync(Constants.DataTypes.Guids.ContentPickerGuid))!, "link") { Name = "Link" });
        contentType.AllowedTemplates = new[] { template! };
        contentType.SetDefaultTemplate(template);
        await contentTypeService.CreateAsync(contentType, Constants.Security.SuperUserKey);
        // Allowed children are set after creation, so the list from GetAll includes this type
        // itself, and are then saved with UpdateAsync.
        contentType.AllowedContentTypes = contentTypeService.GetAll().Select(x => new ContentTypeSort(x.Key, 0, x.Alias));
        await contentTypeService.UpdateAsync(contentType, Constants.Security.SuperUserKey);
        return contentType;
    }

    public async Task<IContent> PageAsync(string name, int parentId = -1, bool publish = true, string? text = null,
        string alias = PageType, IContent? link = null)
    {
        var contentService = Get<IContentService>();
        // Creates the page type on first use; the default parentId of -1 puts the page at the
        // root.
        var page = contentService.Create(name, parentId, await PageTypeAsync(alias));
        page.SetValue("text", text ?? name + " text");
        if (link != null)
        {
            // The picker value is a document UDI string built from the linked page's key.
            page.SetValue("link", Udi.Create(Constants.UdiEntityType.Document, link.Key).ToString());
        }

        contentService.Save(page);
        if (publish)
        {
            // Saved before publishing; "*" asks for all cultures.
            contentService.Publish(page, new[] { "*" });
        }

        return page;
    }

    /// <summary>
    ///     A site group and a site stored through the repositories, built by the shipped builder from this host
    /// </summary>
    public Site Site(int siteRootNode, string mode = "single", bool autoPublish = true, Action<Site>? configure = null)
    {
        // the jobs of earlier publishes (of the root, say) finish before the site exists
        Assert.True(WaitForJobs().GetAwaiter().GetResult());
        // Each site gets its own group, named after the root node id.
        var group = Get<ISiteGroupRepository>().Insert(new SiteGroup { Name = "Group " + siteRootNode });
        // The site uses the static HTML builder and the folder deployer, takes pages from this
        // host, and deploys into a folder per root node under the content root.
        var site = new Site
        {
            GroupId = group.Id,
            Name = "Site " + siteRootNode,
            Builder = StaticHtmlBuilder.BuilderIdentifier,
            Deployer = FolderDeployer.DeployerIdentifier,
            Mode = mode,
            AutoPublish = autoPublish,
            SiteRootNode = siteRootNode,
            ContentRootNode = siteRootNode,
            SourceUrl = BaseUrl,
            DeployerOptions = new Dictionary<string, string> { [FolderDeployer.OptionPath] = Path.Combine(ContentRoot, "deploy", siteRootNode.ToString()) },
            Transformers = new List<string>(),
            Assets = new List<string>(),
            MultiSite = new List<MultiSiteItem>(),
        };
        // Runs before Insert, so a test's changes are stored with the site.
        configure?.Invoke(site);
        return Get<ISiteRepository>().Insert(site);
    }

    /// <summary>
    ///     Waits until the condition holds (Hangfire jobs run in the background)
    /// </summary>
    public static async Task<bool> WaitFor(Func<bool> condition, int seconds = 30)
    {
        // Checks every 100 ms, so the default of 30 gives 300 checks over about 30 seconds, then
        // one more after the loop; false comes back only if that last check fails.
        for (var i = 0; i < seconds * 10; i++)
        {
            if (condition())
            {
                return true;
            }

            await Task.Delay(100);
        }

        return condition();
    }

    public static async Task<bool> WaitForJobs()
    {
        static bool Idle()
        {
            // Hangfire's monitoring statistics count the jobs waiting in queues and the jobs being
            // worked on.
            var statistics = JobStorage.Current.GetMonitoringApi().GetStatistics();
            return statistics.Enqueued == 0 && statistics.Processing == 0;
        }

        // twice, a moment apart: a job that was just fetched is briefly neither enqueued nor processing
        var idle = await WaitFor(Idle);
        // The first result is kept; if it was false, the && skips the second wait and false is
        // returned.
        await Task.Delay(300);
        return idle && await WaitFor(Idle);
    }

    public async Task DisposeAsync()
    {
        // Stops the host before disposing it.
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
