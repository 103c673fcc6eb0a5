using StatiGen.Core.Models.Data;
using StatiGen.Core.Repositories;
using Umbraco.Cms.Core.Services;
using Umbraco.Extensions;

namespace StatiGen.Core.Services;

public class SiteService : ISiteService
{
    private readonly ISiteRepository _siteRepository;
    private readonly IContentService _contentService;

    public SiteService(ISiteRepository siteRepository, IContentService contentService)
    {
        _siteRepository = siteRepository;
        _contentService = contentService;
    }

    /// <summary>
    ///     Gets the site whose root holds the node: a single site's root node, or a multi site's item, is the node or one of its ancestors
    /// </summary>
    public Site GetSiteByNode(int nodeId)
    {
        var node = _contentService.GetById(nodeId);
        if (node == null)
        {
            return null;
        }

        var nodeIds = (node.GetAncestorIds() ?? Enumerable.Empty<int>()).Append(node.Id).ToList();

        return _siteRepository.GetAll().FirstOrDefault(x => (x.Mode == "single" && nodeIds.Contains(x.SiteRootNode))
            || (x.Mode == "multi" && x.MultiSite.Any(y => nodeIds.Contains(y.Id))));
    }
}
