/*
 * Reads and writes content relationship rows, each pairing a NodeId with a RelatedId, through
 * Umbraco database scopes. Every method opens its own scope, runs one NPoco query or command
 * against the ContentRelationshipSave table, completes the scope and disposes it at method end. No
 * state is shared between calls beyond the injected scope provider. Stored rows become
 * ContentRelationship objects through PumpMembers, and ToSave converts the other way for inserts.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using NPoco;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Models.Repository;
using Umbraco.Cms.Infrastructure.Persistence;
using Umbraco.Cms.Infrastructure.Scoping;
using Umbraco.Extensions;

namespace StatiGen.Core.Repositories;

public class ContentRelationshipRepository : IContentRelationshipRepository
{
    private readonly IScopeProvider _scopeProvider;

    public ContentRelationshipRepository(IScopeProvider scopeProvider)
    {
        _scopeProvider = scopeProvider;
    }

    /// <summary>
    /// Fetch loads every row into a list inside the scope, but the mapping Select is deferred, so
    /// each enumeration of the result builds new ContentRelationship objects.
    /// </summary>
    public IEnumerable<ContentRelationship> GetAll()
    {
        using IScope scope = _scopeProvider.CreateScope();
        Sql<ISqlContext> sql = scope.SqlContext.Sql().Select<ContentRelationshipSave>().From<ContentRelationshipSave>();
        scope.Complete();
        var result = scope.Database.Fetch<ContentRelationshipSave>(sql).Select(x => new ContentRelationship().PumpMembers(x));
        return result;
    }

    /// <summary>
    /// Returns the first row whose NodeId matches, or null when none does; with no ordering, which
    /// of several matching rows comes first is left to the database.
    /// </summary>
    public ContentRelationship GetByNodeId(int nodeId)
    {
        using IScope scope = _scopeProvider.CreateScope();
        Sql<ISqlContext> sql = scope.SqlContext.Sql().Select<ContentRelationshipSave>().From<ContentRelationshipSave>()
            .Where<ContentRelationshipSave>(r => r.NodeId == nodeId);

        scope.Complete();

        ContentRelationshipSave result = scope.Database.Fetch<ContentRelationshipSave>(sql).FirstOrDefault();

        if (result != null)
        {
            return new ContentRelationship().PumpMembers(result);
        }
        return null;
    }


    /// <summary>
    /// The object passed in is returned unchanged, with nothing read back from the insert.
    /// </summary>
    public ContentRelationship Insert(ContentRelationship data)
    {
        using IScope scope = _scopeProvider.CreateScope();
        scope.Database.Insert(data.ToSave());

        scope.Complete();
        return data;

    }

    /// <summary>
    /// Removes every relationship row for the node, whatever its RelatedId; when no rows match,
    /// nothing is deleted and no error is raised.
    /// </summary>
    public void Delete(int nodeId)
    {
        using IScope scope = _scopeProvider.CreateScope();
        scope.Database.DeleteMany<ContentRelationshipSave>().Where(x => x.NodeId == nodeId).Execute();

        scope.Complete();
    }

    public void Delete(int nodeId, int relatedId)
    {
        using IScope scope = _scopeProvider.CreateScope();
        scope.Database.DeleteMany<ContentRelationshipSave>().Where(x => x.NodeId == nodeId & x.RelatedId == relatedId).Execute();

        scope.Complete();
    }

    /// <summary>
    /// Reverse lookup that matches on RelatedId, so passing 5 returns the rows pointing at node 5,
    /// not the rows owned by node 5.
    /// </summary>
    public IEnumerable<ContentRelationship> GetByRelatedId(int nodeId)
    {
        using IScope scope = _scopeProvider.CreateScope();
        Sql<ISqlContext> sql = scope.SqlContext.Sql().Select<ContentRelationshipSave>().From<ContentRelationshipSave>()
            .Where<ContentRelationshipSave>(x => x.RelatedId == nodeId);

        scope.Complete();

        var result = scope.Database.Fetch<ContentRelationshipSave>(sql).Select(x => new ContentRelationship().PumpMembers(x));

        return result;
    }

}
