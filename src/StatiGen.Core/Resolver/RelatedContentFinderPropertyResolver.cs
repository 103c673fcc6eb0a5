/*
 * Maps each property alias to the content ids returned for the property's value by the first
 * related-content finder whose editor alias matches the property's.
 */
using StatiGen.Core.Builders;
using Umbraco.Cms.Core.Models.PublishedContent;

namespace StatiGen.Core.Resolver;

public class RelatedContentFinderPropertyResolver : IRelatedContentFinderPropertyResolver
{
    // The collection is lazy, and some finders take this resolver: only enumerate it when resolving
    private readonly RelatedContentCollection _relatedContentCollection;

    public RelatedContentFinderPropertyResolver(RelatedContentCollection relatedContentCollection)
    {
        _relatedContentCollection = relatedContentCollection;
    }

    public Dictionary<string, List<int>> ResolvePropertyList(IEnumerable<IPublishedProperty> properties,
        Dictionary<string, object?>? options = null)
    {
        var result = new Dictionary<string, List<int>>();

        foreach (var property in properties)
        {
            var finder = _relatedContentCollection.FirstOrDefault(x => x.EditorAlias == property.PropertyType.EditorAlias);
            var relatedIds = finder?.RelatedContent(property.GetValue(), options!);
            // A property with no matching finder, or whose finder returns null or an empty list,
            // gets no entry, and a repeated alias keeps the ids of the last property with that
            // alias.
            if (relatedIds != null && relatedIds.Any())
            {
                result[property.Alias] = relatedIds;
            }
        }

        return result;
    }
}
