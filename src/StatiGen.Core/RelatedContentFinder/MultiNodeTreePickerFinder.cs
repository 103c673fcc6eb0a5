/*
 * Turns a multi-node tree picker value into the ids of the picked nodes, in picked order. Only a
 * List of published content matches; any other value, including null or an empty list, gives an
 * empty list.
 */
using StatiGen.Core.Interfaces;
using Umbraco.Cms.Core.Models.PublishedContent;

namespace StatiGen.Core.RelatedContentFinder;

public class MultiNodeTreePickerFinder : IRelatedContentFinder
{
    public string EditorAlias => "Umbraco.MultiNodeTreePicker";

    public List<int> RelatedContent(object value, Dictionary<string, object>? options = null)
    {
        var nodeIds = new List<int>();
        if (value is List<IPublishedContent> items && items.Any())
        {
            nodeIds = items.Select(x => x.Id).ToList();
        }

        return nodeIds;
    }
}
