/*
 * Reads, adds and deletes audit log rows, and each method opens its own Umbraco scope. Rows are
 * read as AuditLogSave records and copied into AuditLog models with PumpMembers, and writes go the
 * other way through ToSave. Work is committed when a method calls Complete, or, for InsertMany,
 * when the scope completes itself on disposal.
 */
using NPoco;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Models.Repository;
using Umbraco.Cms.Infrastructure.Persistence;
using Umbraco.Cms.Infrastructure.Scoping;
using Umbraco.Extensions;

namespace StatiGen.Core.Repositories;

/// <summary>
///     Repository for AuditLog entities
/// </summary>
public class AuditLogRepository : IAuditLogRepository
{
    private readonly IScopeProvider _scopeProvider;

    public AuditLogRepository(IScopeProvider scopeProvider)
    {
        _scopeProvider = scopeProvider;
    }

    public IEnumerable<AuditLog> GetAll()
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            Sql<ISqlContext> sql = scope.SqlContext.Sql().Select<AuditLogSave>().From<AuditLogSave>();

            // Fetch loads the rows inside the scope, but the Select is deferred, so the models are
            // built only when the caller enumerates, after the scope has closed.
            IEnumerable<AuditLog> result = scope.Database.Fetch<AuditLogSave>(sql).Select(x => new AuditLog().PumpMembers(x));
            scope.Complete();
            return result;
        }
    }

    public IEnumerable<AuditLog> GetBySite(int siteId)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            var sql = scope.SqlContext.Sql().Select<AuditLogSave>().From<AuditLogSave>()
                .Where<AuditLogSave>(x => x.SiteId == siteId);

            IEnumerable<AuditLog> result = scope.Database.Fetch<AuditLogSave>(sql).Select(x => new AuditLog().PumpMembers(x));
            scope.Complete();
            return result;
        }
    }

    public AuditLog Insert(AuditLog data)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            // The key returned by Insert is parsed from its text, and if it is not a valid int the
            // model's Id is set to 0.
            int.TryParse(scope.Database.Insert(data.ToSave()).ToString(), out var id);

            data.Id = id;
            scope.Complete();
            return data;
        }
    }

    public void InsertMany(List<AuditLog> data)
    {
        // autoComplete makes the scope commit when it is disposed, so no Complete call is needed
        // here.
        using (IScope scope = _scopeProvider.CreateScope(autoComplete: true))
        {
            scope.Database.InsertBulk(data.Select(x => x.ToSave()));
        }
    }

    public void Delete(int id)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            scope.Database.Delete<AuditLogSave>(id);
            scope.Complete();
        }
    }

    public void Delete(int[] ids)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            // Every id is deleted in one scope, and all the deletes are committed together by the
            // Complete below.
            foreach (var id in ids)
            {
                scope.Database.Delete<AuditLogSave>(id);
            }

            scope.Complete();
        }
    }

    /// <summary>
    ///     Deletes the logs created more than the given number of days ago
    /// </summary>
    public void DeleteLogsOlderThanDays(int days)
    {
        // For example, days = 7 gives a cut-off seven days before now: rows whose Created is
        // strictly earlier are deleted, and a row created exactly at the cut-off is kept.
        var expiry = DateTime.UtcNow.AddDays(0 - days);

        using (IScope scope = _scopeProvider.CreateScope())
        {
            scope.Database.DeleteMany<AuditLogSave>().Where(x => x.Created < expiry).Execute();
            scope.Complete();
        }
    }
}
