/*
 * Turns a published content node into a static page. It fetches the node's rendered HTML from the
 * site's source url, runs the site's selected transformers over it in weight order, and saves it
 * as index.html under the node's relative url in the build folder. Assets from the web root are
 * copied into the same build folder, and page removals delete folders from it. All file work goes
 * through the store.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using StatiGen.Core.Interfaces;
using StatiGen.Core.Models.Builder;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Store;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Extensions;

namespace StatiGen.Core.Builders;

/// <summary>
///     Builds a page by fetching the page that the site renders at its source url, and saving it as
///     &lt;relative url&gt;/index.html in the build folder
/// </summary>
public class StaticHtmlBuilder : IBuilder
{
    public const string BuilderIdentifier = "3f6d2a5c-8b41-4e7f-9c0a-1d2e3b4c5a60";
    /// <summary>
    /// A fetch is tried at most three times in all, as attempts 0, 1 and 2.
    /// </summary>
    private const int MaxAttempts = 3;

    private readonly ILogger<StaticHtmlBuilder> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IStore _store;
    private readonly TransformerCollection _transformerCollection;
    private readonly IWebHostEnvironment _webHostEnvironment;

    public StaticHtmlBuilder(ILogger<StaticHtmlBuilder> logger, IHttpClientFactory httpClientFactory, IStore store,
        TransformerCollection transformerCollection, IWebHostEnvironment webHostEnvironment)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _store = store;
        _transformerCollection = transformerCollection;
        _webHostEnvironment = webHostEnvironment;
    }

    public Guid Identifier => Guid.Parse(BuilderIdentifier);

    public string Name => "Static HTML Builder";

    public BuildResponse BuildPage(Build build, Site site, IPublishedContent node, int attempt = 0)
    {
        var relativeUrl = node.Url(mode: UrlMode.Relative);
        var sourceUrl = site.SourceUrl?.TrimEnd('/') + relativeUrl;
        string content;

        try
        {
            using var response = _httpClientFactory.CreateClient().GetAsync(sourceUrl).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // Retries by recursion with the next attempt number. Only the last attempt logs the
            // error and returns a failure, so a source that keeps failing is fetched MaxAttempts
            // times.
            if (attempt + 1 < MaxAttempts)
            {
                return BuildPage(build, site, node, attempt + 1);
            }

            _logger.LogError(ex, "Statigen: BuildPage: Could not fetch {SourceUrl}", sourceUrl);
            return new BuildResponse { Result = false, Message = $"Could not fetch '{sourceUrl}': {ex.Message}" };
        }

        // Only transformers that are both chosen for the site, by identifier string, and declared
        // for this builder are run, lowest weight first, each taking the previous one's output.
        foreach (ITransformer transformer in _transformerCollection
                     .Where(x => site.Transformers.Contains(x.Identifier.ToString()) && x.ForBuilders.Contains(Identifier))
                     .OrderBy(x => x.Weight))
        {
            content = transformer.Transform(content, site);
        }

        // The relative url with its slashes trimmed becomes the folder, so '/a/b/' is saved as
        // a/b/index.html in the build.
        var folder = _store.GetBuildPath(build, relativeUrl.Trim('/'));
        if (!_store.DirectoryCreate(folder) || !_store.FileSave(Path.Combine(folder, "index.html"), content))
        {
            return new BuildResponse { Result = false, Message = $"Could not save the page '{relativeUrl}'" };
        }

        return new BuildResponse { Result = true };
    }

    public BuildResponse BuildAssets(Build build, Site site)
    {
        foreach (var asset in site.Assets)
        {
            var source = Path.Combine(_webHostEnvironment.WebRootPath, asset.TrimStart('/'));
            var destination = _store.GetBuildPath(build, asset.TrimStart('/'));

            // An asset may name a folder, which is copied whole, or a single file, which is copied
            // into the folder of its build path. The first asset not found stops the loop, and the
            // assets copied before it stay.
            if (_store.DirectoryExists(source))
            {
                _store.CopyPath(source, destination);
            }
            else if (_store.FileExists(source))
            {
                _store.CopyFile(source, Path.GetDirectoryName(destination)!);
            }
            else
            {
                return new BuildResponse { Result = false, Message = $"The asset '{asset}' could not be found" };
            }
        }

        return new BuildResponse { Result = true };
    }

    public BuildResponse RemovePage(Build build, Site site, IPublishedContent node)
    {
        return RemovePage(build, site, node.Url(mode: UrlMode.Relative));
    }

    /// <summary>
    ///     Removes the page's folder from the build, and adds it as a line to __removal.txt for the builds that follow
    /// </summary>
    public BuildResponse RemovePage(Build build, Site site, string removePath)
    {
        var relativePath = removePath.Trim('/');
        var removalFile = _store.GetBuildPath(build, "__removal.txt");

        _store.CleanPath(_store.GetBuildPath(build, relativePath));
        // When the list already exists the path goes after a newline, so removing 'a' and then
        // 'b/c' leaves the lines 'a' and 'b/c'.
        _store.FileSave(removalFile, (_store.FileExists(removalFile) ? _store.FileGetString(removalFile) + "\n" : "") + relativePath);

        return new BuildResponse { Result = true };
    }
}
