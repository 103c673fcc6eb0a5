/*
 * Maps published properties to lists of related content ids, keyed by string, with an optional
 * dictionary of extra options.
 */
using Umbraco.Cms.Core.Models.PublishedContent;

namespace StatiGen.Core.Resolver;

public interface IRelatedContentFinderPropertyResolver
{
    Dictionary<string, List<int>> ResolvePropertyList(IEnumerable<IPublishedProperty> properties,
        Dictionary<string, object?>? options = null);
}
