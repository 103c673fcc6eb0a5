/*
 * Stores deployed-file records keyed by Id and grouped by SiteId and Path, mapping between
 * DeployedFileSave rows and DeployedFile objects. Each method opens its own Umbraco scope, runs
 * one NPoco query or command, completes the scope and disposes it at method end. The scope
 * provider is the only state shared between calls. Single lookups return null when nothing
 * matches, and write methods return the object they were given with its Id set.
 */
using System.Collections.Generic;
using System.Linq;
using NPoco;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Models.Repository;
using Umbraco.Cms.Infrastructure.Scoping;
using Umbraco.Cms.Infrastructure.Persistence;
using Umbraco.Extensions;

namespace StatiGen.Core.Repositories;

public class DeployedFileRepository : IDeployedFileRepository
{
    private readonly IScopeProvider _scopeProvider;

    public DeployedFileRepository(IScopeProvider scopeProvider)
    {
        _scopeProvider = scopeProvider;
    }

    public IEnumerable<DeployedFile> GetAll()
    {
        using IScope scope = _scopeProvider.CreateScope();
        Sql<ISqlContext> sql = scope.SqlContext.Sql().Select<DeployedFileSave>().From<DeployedFileSave>();
        var result = scope.Database.Fetch<DeployedFileSave>(sql).Select(x => new DeployedFile().PumpMembers(x));
        scope.Complete();
        return result;
    }

    public IEnumerable<DeployedFile> GetBySiteId(int siteId)
    {
        using IScope scope = _scopeProvider.CreateScope();
        Sql<ISqlContext> sql = scope.SqlContext.Sql().Select<DeployedFileSave>().From<DeployedFileSave>()
            .Where<DeployedFileSave>(x => x.SiteId == siteId);
        var result = scope.Database.Fetch<DeployedFileSave>(sql).Select(x => new DeployedFile().PumpMembers(x));
        scope.Complete();
        return result;
    }

    /// <summary>
    /// Both SiteId and Path must match, and the first matching row or null is returned.
    /// </summary>
    public DeployedFile GetBySiteAndPath(int siteId, string path)
    {
        using IScope scope = _scopeProvider.CreateScope();
        Sql<ISqlContext> sql = scope.SqlContext.Sql().Select<DeployedFileSave>().From<DeployedFileSave>()
            .Where<DeployedFileSave>(x => x.SiteId == siteId && x.Path == path);

        DeployedFileSave result = scope.Database.Fetch<DeployedFileSave>(sql).FirstOrDefault();

        scope.Complete();

        if (result != null)
        {
            return new DeployedFile().PumpMembers(result);
        }
        return null;
    }

    public DeployedFile GetById(int id)
    {
        using IScope scope = _scopeProvider.CreateScope();
        Sql<ISqlContext> sql = scope.SqlContext.Sql().Select<DeployedFileSave>().From<DeployedFileSave>()
            .Where<DeployedFileSave>(r => r.Id == id);

        DeployedFileSave result = scope.Database.Fetch<DeployedFileSave>(sql).FirstOrDefault();

        scope.Complete();

        if (result != null)
        {
            return new DeployedFile().PumpMembers(result);
        }
        return null;
    }

    public DeployedFile Insert(DeployedFile data)
    {
        using IScope scope = _scopeProvider.CreateScope();
        // Insert returns the new primary key as an object, which is turned to text and parsed so
        // that any numeric key type becomes an int; if parsing fails, id stays 0.
        int.TryParse(scope.Database.Insert(data.ToSave()).ToString(), out int id);
        data.Id = id;

        scope.Complete();
        return data;
    }

    /// <summary>
    /// The id argument overrides any Id already on data, so Save targets that row. NPoco's Save
    /// updates when the key is set and inserts when the key counts as new, such as 0.
    /// </summary>
    public DeployedFile Update(int id, DeployedFile data)
    {
        using IScope scope = _scopeProvider.CreateScope();
        IUmbracoDatabase db = scope.Database;
        data.Id = id;
        DeployedFileSave wrap = data.ToSave();
        db.Save(wrap);
        scope.Complete();
        return data;
    }

    public void Delete(int id)
    {
        using IScope scope = _scopeProvider.CreateScope();
        scope.Database.Delete<DeployedFileSave>(id);
        scope.Complete();
    }

    /// <summary>
    /// All deletes share one scope, and Complete runs only after the loop. If one delete throws,
    /// the scope is disposed uncompleted and none of the deletions are committed.
    /// </summary>
    public void Delete(int[] ids)
    {
        using IScope scope = _scopeProvider.CreateScope();
        IUmbracoDatabase db = scope.Database;
        foreach (int id in ids)
        {
            db.Delete<DeployedFileSave>(id);
        }
        scope.Complete();
    }
}
