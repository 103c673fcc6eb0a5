/*
 * Reads and writes site records through Umbraco database scopes. It converts between the stored
 * SiteSave row shape and the Site model using PumpMembers and ToSave. Every method opens its own
 * scope, does its work and completes the scope, so each call is its own unit of work.
 */
using Umbraco.Extensions;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Models.Repository;
using Umbraco.Cms.Infrastructure.Persistence;
using Umbraco.Cms.Infrastructure.Scoping;

namespace StatiGen.Core.Repositories;

public class SiteRepository : ISiteRepository
{
    private readonly IScopeProvider _scopeProvider;

    public SiteRepository(IScopeProvider scopeProvider)
    {
        _scopeProvider = scopeProvider;
    }

    public IEnumerable<Site> GetAll()
    {
        using IScope scope = _scopeProvider.CreateScope();
        IUmbracoDatabase? db = scope.Database;
        NPoco.Sql sql = scope.SqlContext.Sql().Select<SiteSave>().From<SiteSave>();

        scope.Complete();
        // Rows are fetched while the scope is open, but the conversion to Site runs lazily as the
        // caller enumerates the result.
        return db.Fetch<SiteSave>(sql)
            .Select(x => new Site().PumpMembers(x));
    }

    public Site? GetById(int id)
    {
        using IScope scope = _scopeProvider.CreateScope();
        IUmbracoDatabase? db = scope.Database;
        NPoco.Sql sql = scope.SqlContext.Sql()
            .Select<SiteSave>()
            .From<SiteSave>()
            .Where<SiteSave>(r => r.Id == id);
        scope.Complete();
        SiteSave? result = db.Fetch<SiteSave>(sql).FirstOrDefault();
        if (result != null)
        {
            return new Site().PumpMembers(result);
        }

        return null;
    }

    public Site Insert(Site data)
    {
        using IScope scope = _scopeProvider.CreateScope();
        // Insert returns the new primary key as an object; if its text does not parse as an int,
        // the id is left at 0.
        int.TryParse(scope.Database.Insert(data.ToSave()).ToString(), out int id);

        data.Id = id;
        scope.Complete();
        return data;
    }

    public Site Update(int id, Site data)
    {
        using IScope scope = _scopeProvider.CreateScope();
        IUmbracoDatabase? db = scope.Database;
        // The id argument overrides any id already in the data, so the save targets that row.
        data.Id = id;
        SiteSave? toUpdate = data.ToSave();
        db.Save(toUpdate);
        scope.Complete();
        return data;
    }

    public void Delete(int id)
    {
        using IScope scope = _scopeProvider.CreateScope();
        IUmbracoDatabase? db = scope.Database;
        db.Delete<SiteSave>(id);
        scope.Complete();
    }

    public void Delete(int[] ids)
    {
        using IScope scope = _scopeProvider.CreateScope();
        IUmbracoDatabase? db = scope.Database;
        // All deletions share one scope that is completed once after the loop; an empty array
        // completes it without deleting anything.
        foreach (var id in ids)
        {
            db.Delete<SiteSave>(id);
        }

        scope.Complete();
    }
}
