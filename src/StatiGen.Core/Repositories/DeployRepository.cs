/*
 * Reads and writes deploy rows through Umbraco's scoped NPoco database, mapping DeploySave rows to
 * Deploy models with PumpMembers and back with ToSave. Every method works inside its own scope and
 * calls Complete before disposal so that its work commits. GetLastDeployed builds on GetBySite and
 * picks the newest deploy for a site in memory.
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
    ///     Repository for Deploy entities
    /// </summary>
    public class DeployRepository : IDeployRepository
    {
        private readonly IScopeProvider _scopeProvider;

        public DeployRepository(IScopeProvider scopeProvider)
        {
            _scopeProvider = scopeProvider;
        }

        public IEnumerable<Deploy> GetAll()
        {
            using (IScope scope = _scopeProvider.CreateScope())
            {
                IUmbracoDatabase? database = scope.Database;
                Sql<ISqlContext> sql = scope.SqlContext.Sql().Select<DeploySave>().From<DeploySave>();

                // The query runs inside the scope, while the conversion to Deploy is lazy and
                // happens when the caller enumerates.
                IEnumerable<Deploy> result = database.Fetch<DeploySave>(sql).Select(x => new Deploy().PumpMembers(x));
                scope.Complete();
                return result;
            }
        }

        public IEnumerable<Deploy> GetBySite(int siteId)
        {
            using (IScope scope = _scopeProvider.CreateScope())
            {
                var database = scope.Database;
                // Site filtering happens in SQL, but no ordering is applied, so callers that need
                // an order sort the result themselves, as GetLastDeployed does.
                var sql = scope.SqlContext.Sql().Select<DeploySave>().From<DeploySave>()
                    .Where<DeploySave>(x => x.SiteId == siteId);

                IEnumerable<Deploy> result = database
                    .Fetch<DeploySave>(sql)
                    .Select(x => new Deploy().PumpMembers(x));
                scope.Complete();
                return result;
            }
        }

        public Deploy GetById(int id)
        {
            using (IScope scope = _scopeProvider.CreateScope())
            {
                var database = scope.Database;
                var sql = scope.SqlContext.Sql().Select<DeploySave>().From<DeploySave>()
                    .Where<DeploySave>(r => r.Id == id);

                // When no row matches, FirstOrDefault gives null and the method returns null.
                DeploySave? item = database.Fetch<DeploySave>(sql).FirstOrDefault();
                scope.Complete();
                if (item != null)
                {
                    return new Deploy().PumpMembers(item);
                }

                return null;
            }
        }

        public Deploy Insert(Deploy data)
        {
            using (IScope scope = _scopeProvider.CreateScope())
            {
                var id = 0;

                // The key returned by Insert is parsed from its string form. If parsing fails, id
                // stays 0, and that value is written to data.Id.
                int.TryParse(scope.Database.Insert(data.ToSave()).ToString(), out id);

                data.Id = id;
                scope.Complete();
                return data;
            }
        }

        public Deploy Update(int id, Deploy data)
        {
            using (IScope scope = _scopeProvider.CreateScope())
            {
                var database = scope.Database;
                // Id is set from the argument first, because Save picks insert or update from the
                // primary key of the converted row.
                data.Id = id;
                DeploySave save = data.ToSave();

                database.Save(save);
                scope.Complete();
                return data;
            }
        }

        public void Delete(int id)
        {
            using (IScope scope = _scopeProvider.CreateScope())
            {
                scope.Database.Delete<DeploySave>(id);
                scope.Complete();
            }
        }

        public void Delete(int[] ids)
        {
            using (IScope scope = _scopeProvider.CreateScope())
            {
                IUmbracoDatabase? database = scope.Database;

                // Every delete runs in a single scope and commits only when Complete is reached.
                // An empty array simply completes.
                foreach (var id in ids)
                {
                    database.Delete<DeploySave>(id);
                }

                scope.Complete();
            }
        }

        public Deploy? GetLastDeployed(int siteId)
        {
            // Loads all of the site's deploys and orders them by Created, newest first, in memory.
            // Returns null when the site has no deploys. When two deploys share the latest Created
            // value, the one returned depends on fetch order.
            return GetBySite(siteId).OrderByDescending(x => x.Created).FirstOrDefault();
        }
    }
}
