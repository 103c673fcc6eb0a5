/*
 * Contract for a page builder that writes one published page or the site assets, or removes a page
 * by node or by path, each call returning a BuildResponse for the given build.
 */
using StatiGen.Core.Models.Builder;
using StatiGen.Core.Models.Data;
using Umbraco.Cms.Core.Models.PublishedContent;

namespace StatiGen.Core.Interfaces;

public interface IBuilder
{
    Guid Identifier { get; }
    string Name { get; }
    BuildResponse BuildPage(Build build, Site site, IPublishedContent node, int attempt = 0);

    BuildResponse BuildAssets(Build build, Site site);
    BuildResponse RemovePage(Build build, Site site, IPublishedContent node);
    BuildResponse RemovePage(Build build, Site site, string removePath);
}
