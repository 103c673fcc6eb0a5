/*
 * Reads and writes build log rows through Umbraco scopes and NPoco, converting between the
 * BuildLog model and the BuildLogSave row type. Each method opens and completes its own scope.
 * Reads map rows to BuildLog with PumpMembers, and writes convert with ToSave.
 */
using System.Collections.Generic;
using System.Linq;
using NPoco;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Models.Repository;
using Umbraco.Cms.Infrastructure.Scoping;
using Umbraco.Extensions;

namespace StatiGen.Core.Repositories;

public class BuildLogRepository : IBuildLogRepository
{
    private readonly IScopeProvider _scopeProvider;

    public BuildLogRepository(IScopeProvider scopeProvider)
    {
        _scopeProvider = scopeProvider;
    }

    public IEnumerable<BuildLog> GetAll()
    {
        using var scope = _scopeProvider.CreateScope();
        var sql = scope.SqlContext.Sql().Select<BuildLogSave>()
            .From<BuildLogSave>();
        // Fetch loads the rows while the scope is open, but the Select is deferred, so the mapping
        // to BuildLog runs only when the caller enumerates the result.
        var results = scope.Database.Fetch<BuildLogSave>(sql).Select(x => new BuildLog().PumpMembers(x));
        scope.Complete();
        return results;
    }

    public IEnumerable<BuildLog> GetByBuild(int buildId)
    {
        using var scope = _scopeProvider.CreateScope();
        var sql = scope.SqlContext.Sql().Select<BuildLogSave>()
            .From<BuildLogSave>()
            .Where<BuildLogSave>(x => x.BuildId == buildId);
        var results = scope.Database.Fetch<BuildLogSave>(sql).Select(x => new BuildLog().PumpMembers(x));
        scope.Complete();
        return results;
    }

    public BuildLog GetById(int id)
    {
        using var scope = _scopeProvider.CreateScope();
        var sql = scope.SqlContext.Sql().Select<BuildLogSave>()
            .From<BuildLogSave>()
            .Where<BuildLogSave>(r => r.Id == id);
        // FirstOrDefault yields null when no row has this id, which leads to the null return
        // below.
        var result = scope.Database.Fetch<BuildLogSave>(sql).FirstOrDefault();
        scope.Complete();
        if (result != null)
        {
            var item = new BuildLog();
            return item.PumpMembers(result);
        }

        return null;
    }

    public BuildLog Insert(BuildLog data)
    {
        // With autoComplete the scope completes when disposed, so there is no explicit Complete
        // call.
        using var scope = _scopeProvider.CreateScope(autoComplete: true);
        // Insert returns the new key as an object. Parsing its string form gives the id, or 0 if
        // it is not an integer.
        int.TryParse(scope.Database.Insert(data.ToSave()).ToString(), out var id);
        data.Id = id;
        return data;
    }

    public void InsertMany(List<BuildLog> data)
    {
        using var scope = _scopeProvider.CreateScope(autoComplete: true);
        scope.Database.InsertBulk(data.Select(x => x.ToSave()));
    }

    public BuildLog Update(int id, BuildLog data)
    {
        using var scope = _scopeProvider.CreateScope(autoComplete: true);
        var db = scope.Database;
        // The id argument overrides any Id already on data, so ToSave produces a row keyed to that
        // id.
        data.Id = id;
        var save = data.ToSave();
        db.Save(save);
        return data;
    }

    public void Delete(int id)
    {
        using var scope = _scopeProvider.CreateScope();
        scope.Database.Delete<BuildLogSave>(id);
        scope.Complete();
    }

    public void Delete(int[] ids)
    {
        using var scope = _scopeProvider.CreateScope();
        var db = scope.Database;

        // All deletes share one scope, which is completed only after the loop, so an exception
        // partway stops Complete from running.
        foreach (var i in ids)
        {
            db.Delete<BuildLogSave>(i);
        }

        scope.Complete();
    }

    /// <summary>
    /// Deletes the logs of a build that are older than 60 days.
    /// </summary>
    /// <param name="buildId">The build whose logs are removed.</param>
    public void DeleteLogsByBuild(int buildId)
    {
        using var scope = _scopeProvider.CreateScope();
        var sql = scope.SqlContext.Sql().Select<BuildLogSave>()
            .From<BuildLogSave>()
            .Where<BuildLogSave>(x => x.BuildId == buildId && x.Created < System.DateTime.UtcNow.AddDays(-60));
        // Only the ids are kept, and each one is then deleted by key in the same scope.
        var ids = scope.Database.Fetch<BuildLogSave>(sql).Select(x => x.Id).ToList();

        if (ids.Count > 0)
        {
            foreach (var id in ids)
            {
                scope.Database.Delete<BuildLogSave>(id);
            }
        }

        scope.Complete();
    }
}
