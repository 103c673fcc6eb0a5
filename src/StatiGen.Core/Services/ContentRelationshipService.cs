/*
 * Records which pages reference which other pages, and rebuilds the referring pages when a
 * referenced page changes. GetRelatedContentInDocument reads a published node's properties through
 * the property resolver and gathers the node ids they point at. Add stores each id as a (NodeId,
 * RelatedId) row, and the Remove overloads delete rows. PublishRelatedContent reads the same rows
 * in reverse, by RelatedId, to find pages that reference a changed node. For each such page on an
 * auto-publishing site that sits at or under the site's content root, it asks the build service to
 * build it.
 */
using StatiGen.Core.Models.Data;
using StatiGen.Core.Repositories;
using StatiGen.Core.Resolver;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Web;
using Umbraco.Extensions;

namespace StatiGen.Core.Services;

public class ContentRelationshipService : IContentRelationshipService
{
    private readonly IContentService _contentService;
    private readonly IContentRelationshipRepository _contentRelationshipRepository;
    private readonly IBuildService _buildService;
    private readonly IUmbracoContextFactory _umbracoContextFactory;
    private readonly IRelatedContentFinderPropertyResolver _relatedContentFinderPropertyResolver;
    private readonly ISiteService _siteService;
    private readonly IPerformanceLoggingService _performanceLoggingService;

    public ContentRelationshipService(IContentService contentService,
        IContentRelationshipRepository contentRelationshipRepository,
        IRelatedContentFinderPropertyResolver relatedContentFinderPropertyResolver,
        IUmbracoContextFactory umbracoContextFactory,
        ISiteService siteService,
        IPerformanceLoggingService performanceLoggingService,
        IBuildService buildService)
    {
        _contentService = contentService;
        _contentRelationshipRepository = contentRelationshipRepository;
        _umbracoContextFactory = umbracoContextFactory;
        _relatedContentFinderPropertyResolver = relatedContentFinderPropertyResolver;
        _siteService = siteService;
        _performanceLoggingService = performanceLoggingService;
        _buildService = buildService;
    }

    /// <summary>
    /// Returns the distinct ids referenced by the node's properties. An unavailable content cache
    /// or an unknown node gives an empty sequence. Example: properties yielding [4, 7] and [7, 9]
    /// give 4, 7, 9.
    /// </summary>
    public IEnumerable<int> GetRelatedContentInDocument(int nodeId)
    {
        _performanceLoggingService.Log<ContentRelationshipService>($"Getting related content {nodeId}");
        // The context reference is disposed when the method returns, so the published cache is
        // only read inside this scope.
        using var umbracoContextReference = _umbracoContextFactory.EnsureUmbracoContext();
        var result = new List<int>();
        var content = umbracoContextReference.UmbracoContext.Content;
        if (content == null)
        {
            return result;
        }

        var node = content.GetById(nodeId);
        if (node == null)
        {
            return result;
        }

        // Each resolved property's Value is itself a collection of node ids, which is appended
        // whole to the result.
        var relatedProperties = _relatedContentFinderPropertyResolver.ResolvePropertyList(node.Properties);
        if (relatedProperties.Any())
        {
            foreach (var relatedProperty in relatedProperties)
            {
                result.AddRange(relatedProperty.Value);
            }
        }

        _performanceLoggingService.Log<ContentRelationshipService>($"Finished Getting Related Content {nodeId}");
        return result.Distinct();
    }

    /// <summary>
    /// Makes one Insert call per id, with no lookup of existing rows here. Returns false only when
    /// relatedIds is empty; otherwise it returns true.
    /// </summary>
    public bool Add(int nodeId, IEnumerable<int> relatedIds)
    {
        _performanceLoggingService.Log<ContentRelationshipService>($"Adding Related Content {nodeId}");
        // Materialised once, so a lazy sequence is enumerated a single time for both the emptiness
        // check and the loop.
        var relatedIdList = relatedIds.ToList();
        if (!relatedIdList.Any())
        {
            _performanceLoggingService.Log<ContentRelationshipService>($"Finished Adding Related Content {nodeId}");
            return false;
        }

        foreach (var id in relatedIdList)
        {
            _contentRelationshipRepository.Insert(new ContentRelationship
            {
                NodeId = nodeId,
                RelatedId = id
            });
        }

        _performanceLoggingService.Log<ContentRelationshipService>($"Finished Adding Related Content {nodeId}");
        return true;
    }

    /// <summary>
    /// Both Remove overloads return true whatever the repository does, so the result carries no
    /// outcome.
    /// </summary>
    public bool Remove(int nodeId, int relatedId)
    {
        _contentRelationshipRepository.Delete(nodeId, relatedId);
        return true;
    }

    public bool Remove(int nodeId)
    {
        _contentRelationshipRepository.Delete(nodeId);
        return true;
    }

    public bool PublishRelatedContent(int nodeId)
    {
        // Reverse lookup: these are the nodes whose rows name nodeId as their RelatedId, that is,
        // pages that reference the changed node.
        var nodes = _contentRelationshipRepository.GetByRelatedId(nodeId).Select(x => x.NodeId).ToList();
        if (nodes.Any())
        {
            foreach (var node in nodes)
            {
                // Skips a row where a node references itself, so the changed node is not rebuilt
                // here.
                if (nodeId != node)
                {
                    var site = _siteService.GetSiteByNode(node);
                    if (site != null && site.AutoPublish)
                    {
                        var content = _contentService.GetById(node);
                        if (content != null)
                        {
                            // Example: with ancestors [-1, 1050, 1100] and ContentRootNode 1050,
                            // the page is a descendant and is built. The root node 1050 itself has
                            // no 1050 among its ancestors, so the equality check below covers it.
                            // A null ancestor list counts as not a descendant.
                            var ancestorIds = content.GetAncestorIds();
                            var isDescendant = ancestorIds?.Contains(site.ContentRootNode) ?? false;
                            if (!isDescendant)
                            {
                                isDescendant = content.Id == site.ContentRootNode;
                            }

                            if (isDescendant)
                            {
                                _buildService.BuildPage(node, null, -100);
                            }
                        }
                    }
                }
            }
        }

        return true;
    }
}
