/*
 * Maps a single-content picker value to the id of the picked node, or to an empty list when the
 * value is not published content, such as null.
 */
using StatiGen.Core.Interfaces;
using Umbraco.Cms.Core.Models.PublishedContent;

namespace StatiGen.Core.RelatedContentFinder;

public class ContentPickerFinder : IRelatedContentFinder
{
    public string EditorAlias => "Umbraco.ContentPicker";

    public List<int> RelatedContent(object value, Dictionary<string, object>? options = null)
    {
        if (value is IPublishedContent content)
        {
            return new List<int> { content.Id };
        }

        return new List<int>();
    }
}
