namespace StatiGen.Core.Services;

public interface IContentRelationshipService
{
    IEnumerable<int> GetRelatedContentInDocument(int nodeId);
    /// <summary>
    /// Add and Remove report success as a bool; Remove with only nodeId drops all of that node's
    /// relations.
    /// </summary>
    bool Add(int nodeId, IEnumerable<int> relatedIds);
    bool Remove(int nodeId, int relatedId);
    bool Remove(int nodeId);

    /// <summary>
    ///     For the givin node (which is related content), check who has a relationship to it and make sure all
    ///     content are published
    /// </summary>
    /// <param name="nodeId"></param>
    bool PublishRelatedContent(int nodeId);
}
