/*
 * Reads and writes pending-change rows through Umbraco scopes, converting between the stored
 * PendingChangeSave row type and the PendingChange model. Each data method opens its own scope
 * from the injected provider and runs one query or write against scope.Database. It then calls
 * Complete, so the work is committed when the using block disposes the scope. Reads map rows to
 * models with PumpMembers, and writes go the other way through ToSave. Insert and Update set Id on
 * the model they were given and return that same instance.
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

public class PendingChangeRepository : IPendingChangeRepository
{
    /// <summary>
    /// The only state the class holds, so nothing is shared between calls except this provider;
    /// each call gets a fresh scope from it.
    /// </summary>
    private readonly IScopeProvider _scopeProvider;
    
    public PendingChangeRepository(IScopeProvider scopeProvider)
    {
        _scopeProvider = scopeProvider;
    }

    public IEnumerable<PendingChange> GetAll()
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            var db = scope.Database;
            // Selects every row with no filter or ordering, so the order of the result is whatever
            // the database returns.
            var query = scope.SqlContext.Sql()
                .Select<PendingChangeSave>()
                .From<PendingChangeSave>();
            // Complete only marks the scope to commit when it is disposed; the Fetch below still
            // runs inside the open scope.
            scope.Complete();
            // Fetch reads all rows at once, but the Select is lazy, so each enumeration of the
            // result builds new PendingChange objects from rows already held in memory.
            return db.Fetch<PendingChangeSave>(query).Select(x => new PendingChange(
            ).PumpMembers(x));
        }
    }

    /// <summary>
    /// A site with no rows gives an empty sequence, not null.
    /// </summary>
    public IEnumerable<PendingChange> GetBySite(int siteId)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            var db = scope.Database;
            var query = scope.SqlContext.Sql()
                .Select<PendingChangeSave>()
                .From<PendingChangeSave>()
                .Where<PendingChangeSave>(x => x.SiteId == siteId);
            scope.Complete();
            return db.Fetch<PendingChangeSave>(query).Select(x => new PendingChange(
            ).PumpMembers(x));
        }
    }

    public PendingChange GetByNode(int siteId, int nodeId)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            var db = scope.Database;
            var query = scope.SqlContext.Sql()
                .Select<PendingChangeSave>()
                .From<PendingChangeSave>()
                .Where<PendingChangeSave>(x => x.SiteId == siteId && x.NodeId == nodeId);
            // FirstOrDefault gives null when no row has both ids, and if several rows match, only
            // the first one returned is mapped.
            var item = db.Fetch<PendingChangeSave>(query).Select(x => new PendingChange(
            ).PumpMembers(x)).FirstOrDefault();
            scope.Complete();
            return item;
        }
    }

	public PendingChange? GetById(int id)
	{
		using (IScope scope = _scopeProvider.CreateScope())
		{
			var db = scope.Database;
			var query = scope.SqlContext.Sql()
				.Select<PendingChangeSave>()
				.From<PendingChangeSave>()
				.Where<PendingChangeSave>(r => r!.Id == id);
			scope.Complete();
			// No matching row leaves item null, and the method then returns null instead of a
			// model.
			var item = db.Fetch<PendingChangeSave>(query).FirstOrDefault();
			if (item is not null)
			{
				return new PendingChange().PumpMembers(item);
			}

			return null;
		}
	}
	public PendingChange Insert(PendingChange data)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            var db = scope.Database;
            var id = 0;
            // Insert hands back the new key as an object, which is turned into text and parsed. A
            // key of 42 becomes "42" and then 42, while text that does not parse leaves id at 0.
            int.TryParse(db.Insert(data.ToSave()).ToString(), out id);
            // The caller's model is changed in place, and the same instance is returned.
            data.Id = id;
            scope.Complete();
            return data;
        }
    }

    public PendingChange Update(int id, PendingChange data)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            var db = scope.Database;
            // Save works from the row's primary key, so the id argument overwrites the model's Id
            // before ToSave builds the row.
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
            // Removes the row whose primary key equals id.
            scope.Database.Delete<PendingChangeSave>(id);
            scope.Complete();
        }
    }

    public void Delete(int[] ids)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            var db = scope.Database;
            // All deletes share one scope and commit together at Complete. An exception part-way
            // skips Complete, so the uncompleted scope rolls back. An empty array deletes nothing.
            foreach (var id in ids)
            {
                db.Delete<PendingChangeSave>(id);
            }
            scope.Complete();
        }
    }
}
