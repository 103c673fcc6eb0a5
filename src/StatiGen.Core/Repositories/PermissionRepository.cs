/*
 * Stores and loads permission records through Umbraco scopes, mapping PermissionsSave rows to the
 * Permissions model with PumpMembers and back with ToSave. Each data method creates its own scope
 * from the injected provider, runs one query or write, and calls Complete so the work is committed
 * when the scope is disposed. Records can be fetched all at once, by their own Id, or by the user
 * group they belong to. Insert and Update set Id on the model passed in and return that same
 * instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Umbraco.Cms.Core;
using Umbraco.Cms.Infrastructure.Persistence.SqlSyntax;
using Umbraco.Cms.Infrastructure.Scoping;
using Umbraco.Extensions;
using StatiGen.Core.Models.Repository;
using StatiGen.Core.Models.Data;
using Umbraco.Cms.Infrastructure.Services.Implement;
using Umbraco.Cms.Web.Common.Security;

namespace StatiGen.Core.Repositories;

public class PermissionRepository : IPermissionRepository
{
    private readonly IScopeProvider _scopeProvider;

    public PermissionRepository(IScopeProvider scopeProvider)
    {
        _scopeProvider = scopeProvider;
    }

    public IEnumerable<Permissions> GetAll()
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            var db = scope.Database;
            var query = scope.SqlContext.Sql()
                .Select<PermissionsSave>()
                .From<PermissionsSave>();
            scope.Complete();
            // Rows are fetched now, but the mapping runs lazily on each enumeration, building new
            // Permissions objects every time.
            return db.Fetch<PermissionsSave>(query).Select(x => new Permissions(
            ).PumpMembers(x));
        }
    }

    public Permissions? GetByUserGroupId(int id)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            var db = scope.Database;
            var query = scope.SqlContext.Sql()
                .Select<PermissionsSave>()
                .From<PermissionsSave>()
                .Where<PermissionsSave>(r => r!.UserGroupId == id);
            scope.Complete();
            // Only the first row for the user group is mapped, and any others are ignored. A group
            // with no row gives null.
            var item = db.Fetch<PermissionsSave>(query).FirstOrDefault();
            if (item is not null)
            {
                return new Permissions().PumpMembers(item);
            }

            return null;
        }
    }

	public Permissions? GetById(int id)
	{
		using (IScope scope = _scopeProvider.CreateScope())
		{
			var db = scope.Database;
			var query = scope.SqlContext.Sql()
				.Select<PermissionsSave>()
				.From<PermissionsSave>()
				.Where<PermissionsSave>(r => r!.Id == id);
			// Marking the scope complete before the Fetch is harmless, because the commit happens
			// only when the using block ends.
			scope.Complete();
			var item = db.Fetch<PermissionsSave>(query).FirstOrDefault();
			if (item is not null)
			{
				return new Permissions().PumpMembers(item);
			}

			return null;
		}
	}
	public Permissions Insert(Permissions data)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            var db = scope.Database;
            var id = 0;
            // The returned key is parsed from its text form. A key that does not parse leaves Id
            // at 0.
            int.TryParse(db.Insert(data.ToSave()).ToString(), out id);
            data.Id = id;
            scope.Complete();
            return data;
        }
    }

    public Permissions Update(int id, Permissions data)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            var db = scope.Database;
            // The id argument replaces any Id already on the model, so Save targets the row with
            // that key.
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
            scope.Database.Delete<PermissionsSave>(id);
            scope.Complete();
        }
    }

    public void Delete(int[] ids)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            var db = scope.Database;
            // Every delete runs in the same scope and commits together. A failure before Complete
            // rolls them all back.
            foreach (var id in ids)
            {
                db.Delete<PermissionsSave>(id);
            }
            scope.Complete();
        }
    }
}
