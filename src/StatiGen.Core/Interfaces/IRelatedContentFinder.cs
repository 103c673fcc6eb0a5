namespace StatiGen.Core.Interfaces;

/// <summary>
///     Defines an object responsible for support anything abotu related content
///     based on a given editor alias
/// </summary>
public interface IRelatedContentFinder
{
    /// <summary>
    ///     Gets the supported editor alias for this RelatedContentFinder
    /// </summary>
    string EditorAlias { get; }

    /// <summary>
    ///     Gets the related content for a given property (based on it's matching editor alias).
    /// </summary>
    /// <param name="value">
    ///     The published property value to get related content for.
    /// </param>
    /// <param name="options">
    ///     Optional args to be provided when looking up related content.
    ///     This is to support scenarios where additional data is
    ///     required, such as an app/site config object for instance.
    /// </param>
    /// <returns>
    ///     Content Ids to be indexed as related content.
    /// </returns>
    List<int> RelatedContent(object value,
        Dictionary<string, object>? options = null);
}
