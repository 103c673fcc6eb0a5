using StatiGen.Core.Models.Data;

namespace StatiGen.Core.Repositories;

/// <summary>
/// Each row pairs a nodeId with a relatedId, the columns named in ContentRelationshipTable.
/// </summary>
public interface IContentRelationshipRepository
{
    IEnumerable<ContentRelationship> GetAll();
    ContentRelationship? GetByNodeId(int nodeId);
    ContentRelationship Insert(ContentRelationship data);
    /// <summary>
    /// Delete with one argument drops all of a node's relations; the two-argument form drops a
    /// single pair.
    /// </summary>
    void Delete(int nodeId);
    void Delete(int nodeId, int relatedId);

    /// <summary>
    ///     Get's the pages relating TO this content (i.e. who is looking for this content)
    /// </summary>
    /// <param name="nodeId"></param>
    /// <returns></returns>
    IEnumerable<ContentRelationship> GetByRelatedId(int nodeId);
}
