/*
 * Keeps site group records in the database, converting SiteGroupSave rows to SiteGroup models with
 * PumpMembers and models back to rows with ToSave. Each operation runs in its own Umbraco scope
 * that is completed before disposal, so every read or write commits per call. Insert and Update
 * set Id on the model they receive and return it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Umbraco.Cms.Infrastructure.Scoping;
using Umbraco.Extensions;
using StatiGen.Core.Models.Repository;
using StatiGen.Core.Models.Data;
using Umbraco.Cms.Infrastructure.Services.Implement;

namespace StatiGen.Core.Repositories;

public class SiteGroupRepository : ISiteGroupRepository
{
    private readonly IScopeProvider _scopeProvider;

    public SiteGroupRepository(IScopeProvider scopeProvider)
    {
        _scopeProvider = scopeProvider;
    }

    public IEnumerable<SiteGroup> GetAll()
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            var db = scope.Database;
            var query = scope.SqlContext.Sql()
                .Select<SiteGroupSave>()
                .From<SiteGroupSave>();
            scope.Complete();
            // The Select is lazy over the fetched list, so each enumeration creates fresh
            // SiteGroup objects.
            return db.Fetch<SiteGroupSave>(query).Select(x => new SiteGroup(
            ).PumpMembers(x));
        }
    }

	public SiteGroup? GetById(int id)
	{
		using (IScope scope = _scopeProvider.CreateScope())
		{
			var db = scope.Database;
			var query = scope.SqlContext.Sql()
				.Select<SiteGroupSave>()
				.From<SiteGroupSave>()
				.Where<SiteGroupSave>(r => r!.Id == id);
			scope.Complete();
			// Gives null below when no row has this id.
			var item = db.Fetch<SiteGroupSave>(query).FirstOrDefault();
			if (item is not null)
			{
				return new SiteGroup().PumpMembers(item);
			}
			return null;
		}
	}

    public SiteGroup Insert(SiteGroup data)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            var db = scope.Database;
            var id = 0;
            // A key of 7 comes back as an object, becomes "7" and parses to 7; an unparsable key
            // leaves Id at 0.
            int.TryParse(db.Insert(data.ToSave()).ToString(), out id);
            data.Id = id;
            scope.Complete();
            return data;
        }
    }

    public SiteGroup Update(int id, SiteGroup data)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            var db = scope.Database;
            // Save keys on the primary key, so the argument is copied onto the model first and
            // overwrites its old Id.
            data.Id = id;
            var item = data.ToSave();
            db.Save(item);
            scope.Complete();
            return data;
        }
    }

    public void Delete(int id)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            scope.Database.Delete<SiteGroupSave>(id);
            scope.Complete();
        }
    }

    public void Delete(int[] ids)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            var db = scope.Database;
            // The loop shares one scope, so the deletes commit together or roll back together if
            // one throws.
            foreach (var id in ids)
            {
                db.Delete<SiteGroupSave>(id);
            }
            scope.Complete();
        }
    }
}
