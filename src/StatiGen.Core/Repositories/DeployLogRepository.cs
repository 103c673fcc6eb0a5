/*
 * Reads and writes deploy log rows through Umbraco's scoped NPoco database. Rows of type
 * DeployLogSave become DeployLog models through PumpMembers on reads, and models become rows
 * through ToSave on writes. Each method opens its own scope from the injected provider, does its
 * work and calls Complete so that the work commits; a scope disposed without completion is rolled
 * back. DeleteLogsByDeploy is a retention pass that removes only a deploy's logs older than sixty
 * days.
 */
using NPoco;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Models.Repository;
using Umbraco.Cms.Infrastructure.Persistence;
using Umbraco.Cms.Infrastructure.Scoping;
using Umbraco.Extensions;

namespace StatiGen.Core.Repositories
{
    /// <summary>
    ///     Repository for DeployLog entities
    /// </summary>
    public class DeployLogRepository : IDeployLogRepository
    {
        private readonly IScopeProvider _scopeProvider;

        public DeployLogRepository(IScopeProvider scopeProvider)
        {
            _scopeProvider = scopeProvider;
        }

        public IEnumerable<DeployLog> GetAll()
        {
            using (IScope scope = _scopeProvider.CreateScope())
            {
                var database = scope.Database;
                var sql = scope.SqlContext.Sql().Select<DeployLogSave>().From<DeployLogSave>();

                // Fetch runs the query while the scope is open, but the Select that converts rows
                // to DeployLog is lazy, so that conversion runs each time the caller enumerates
                // the result.
                IEnumerable<DeployLog> result = database
                    .Fetch<DeployLogSave>(sql)
                    .Select(x => new DeployLog().PumpMembers(x));
                scope.Complete();
                return result;
            }
        }

        public IEnumerable<DeployLog> GetByDeploy(int deployId)
        {
            using (IScope scope = _scopeProvider.CreateScope())
            {
                var database = scope.Database;
                // Filtering happens in SQL, and sorting by Id returns the deploy's entries in
                // ascending Id order.
                var sql = scope.SqlContext.Sql().Select<DeployLogSave>().From<DeployLogSave>()
                    .Where<DeployLogSave>(x => x.DeployId == deployId)
                    .OrderBy<DeployLogSave>(x => x.Id);

                IEnumerable<DeployLog> result = database
                    .Fetch<DeployLogSave>(sql)
                    .Select(x => new DeployLog().PumpMembers(x));
                scope.Complete();
                return result;
            }
        }

        public DeployLog GetById(int id)
        {
            using (IScope scope = _scopeProvider.CreateScope())
            {
                IUmbracoDatabase? database = scope.Database;
                Sql<ISqlContext> sql = scope.SqlContext.Sql().Select<DeployLogSave>().From<DeployLogSave>()
                    .Where<DeployLogSave>(r => r.Id == id);

                // FirstOrDefault yields null when no row has this id, and the method then returns
                // null rather than throwing. Complete is called before the check, so the read
                // scope completes either way.
                DeployLogSave? item = database.Fetch<DeployLogSave>(sql).FirstOrDefault();
                scope.Complete();
                if (item != null)
                {
                    return new DeployLog().PumpMembers(item);
                }

                return null;
            }
        }

        public DeployLog Insert(DeployLog data)
        {
            using (IScope scope = _scopeProvider.CreateScope())
            {
                var id = 0;

                // Insert returns the new primary key as an object, which is parsed through its
                // string form. If parsing fails, id stays 0 and the returned model carries Id 0
                // instead of an exception being raised.
                int.TryParse(scope.Database.Insert(data.ToSave()).ToString(), out id);

                data.Id = id;
                scope.Complete();
                return data;
            }
        }

        /// <summary>
        ///     This will perform bulk inserts
        /// </summary>
        public void InsertMany(List<DeployLog> data)
        {
            // With autoComplete the scope commits on disposal, so no explicit Complete call is
            // needed here.
            using (IScope? scope = _scopeProvider.CreateScope(autoComplete: true))
            {
                scope.Database.InsertBulk(data.Select(x => x.ToSave()));
            }
        }

        public DeployLog Update(int id, DeployLog data)
        {
            using (IScope scope = _scopeProvider.CreateScope())
            {
                var database = scope.Database;
                // The id argument overwrites any Id already on the model before conversion,
                // because Save chooses between insert and update from the row's primary key.
                data.Id = id;
                DeployLogSave save = data.ToSave();

                database.Save(save);
                scope.Complete();
                return data;
            }
        }

        public void Delete(int id)
        {
            using (IScope scope = _scopeProvider.CreateScope())
            {
                scope.Database.Delete<DeployLogSave>(id);
                scope.Complete();
            }
        }

        public void Delete(int[] ids)
        {
            using (IScope scope = _scopeProvider.CreateScope())
            {
                IUmbracoDatabase? database = scope.Database;

                // All deletes share one scope and commit together at Complete. If one delete
                // throws, Complete is never reached. An empty array deletes nothing and still
                // completes.
                foreach (var id in ids)
                {
                    database.Delete<DeployLogSave>(id);
                }

                scope.Complete();
            }
        }

        public void DeleteLogsByDeploy(int deployId)
        {
            using (IScope scope = _scopeProvider.CreateScope())
            {
                var database = scope.Database;

                // Only rows of this deploy created more than sixty days before the current UTC
                // time match. For example, a log created 61 days ago is removed and one created 59
                // days ago is kept.
                var sql = scope.SqlContext.Sql().Select<DeployLogSave>().From<DeployLogSave>().Where<DeployLogSave>(x =>
                    x.DeployId == deployId && x.Created < DateTime.UtcNow.AddDays(-60));

                // The matching ids are collected first, and each row is then deleted by key inside
                // the same scope.
                var ids = database.Fetch<DeployLogSave>(sql).Select(x => x.Id).ToList();

                if (ids.Count > 0)
                {
                    foreach (var id in ids)
                    {
                        database.Delete<DeployLogSave>(id);
                    }
                }

                scope.Complete();
            }
        }
    }
}
