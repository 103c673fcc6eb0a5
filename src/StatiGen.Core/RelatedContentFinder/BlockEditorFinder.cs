/*
 * Collects the ids of content referenced from inside a Block List value. It runs the shared
 * property resolver over the content element of every block and flattens the results into one
 * list. It is one of several finders, each identified by its editor alias, and it passes the
 * caller's options straight through to the resolver.
 */
using Microsoft.Extensions.Logging;
using StatiGen.Core.Builders;
using StatiGen.Core.Interfaces;
using StatiGen.Core.Resolver;
using Umbraco.Cms.Core.Models.Blocks;
using Umbraco.Cms.Core.Models.PublishedContent;

namespace StatiGen.Core.RelatedContentFinder;

public class BlockEditorFinder : IRelatedContentFinder
{
    private readonly RelatedContentCollection _relatedContentCollection;
    private readonly ILogger<BlockEditorFinder> _logger;
    private readonly IPublishedValueFallback _publishedValueFallback;
    private readonly IRelatedContentFinderPropertyResolver _propertyResolver;

    public string EditorAlias => "Umbraco.BlockList";

    public BlockEditorFinder(IRelatedContentFinderPropertyResolver propertyResolver,
        RelatedContentCollection relatedContentCollection, ILogger<BlockEditorFinder> logger,
        IPublishedValueFallback publishedValueFallback)
    {
        _propertyResolver = propertyResolver;
        _relatedContentCollection = relatedContentCollection;
        _logger = logger;
        _publishedValueFallback = publishedValueFallback;
    }

    /// <summary>
    /// Anything other than a BlockListModel, including null, yields an empty list. Ids are appended
    /// block by block without de-duplication, so two blocks that both pick node 1050 give [1050,
    /// 1050]. Only each block's content element is inspected, not its settings.
    /// </summary>
    public List<int> RelatedContent(object value, Dictionary<string, object>? options = null)
    {
        var nodeIds = new List<int>();
        if (value is not BlockListModel blockList)
        {
            return nodeIds;
        }

        foreach (BlockListItem blockListItem in blockList)
        {
            var result = _propertyResolver.ResolvePropertyList(blockListItem.Content.Properties, options);
            if (result.Any())
            {
                foreach (KeyValuePair<string, List<int>> relatedProperty in result)
                {
                    nodeIds.AddRange(relatedProperty.Value);
                }
            }
        }

        return nodeIds;
    }
}
