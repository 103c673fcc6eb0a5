/*
 * Collects related content ids from a Nested Content value. It runs the shared property resolver
 * over the properties of each nested element and flattens the id lists the resolver returns into
 * one list. Options from the caller are handed to the resolver unchanged.
 */
using Microsoft.Extensions.Logging;
using StatiGen.Core.Builders;
using StatiGen.Core.Interfaces;
using StatiGen.Core.Resolver;
using Umbraco.Cms.Core.Models.PublishedContent;

namespace StatiGen.Core.RelatedContentFinder;

public class NestedContentFinder : IRelatedContentFinder
{
    private readonly IRelatedContentFinderPropertyResolver _propertyResolver;
    private readonly RelatedContentCollection _relatedContentCollection;
    private readonly ILogger<NestedContentFinder> _logger;
    private readonly IPublishedValueFallback _publishedValueFallback;

    public string EditorAlias => "Umbraco.NestedContent";

    public NestedContentFinder(IRelatedContentFinderPropertyResolver propertyResolver,
        RelatedContentCollection relatedContentCollection, ILogger<NestedContentFinder> logger,
        IPublishedValueFallback publishedValueFallback)
    {
        _propertyResolver = propertyResolver;
        _relatedContentCollection = relatedContentCollection;
        _logger = logger;
        _publishedValueFallback = publishedValueFallback;
    }

    /// <summary>
    /// Any value that is not a sequence of published content yields an empty list. Ids from every
    /// nested item and property are concatenated without de-duplication, so a node picked twice
    /// appears twice.
    /// </summary>
    public List<int> RelatedContent(object value, Dictionary<string, object>? options = null)
    {
        var nodeIds = new List<int>();
        if (value is not IEnumerable<IPublishedContent> items)
        {
            return nodeIds;
        }

        foreach (IPublishedContent item in items)
        {
            var result = _propertyResolver.ResolvePropertyList(item.Properties, options);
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
