/*
 * Stores and queries site builds, turning BuildSave rows into Build models with PumpMembers and
 * back with ToSave. GetBySite returns a site's builds in ascending Id order. The latest-build
 * lookups and the range queries rely on that order and treat the highest Id as the newest build.
 * The range queries start from the newest full build whose status is not "error".
 */
using NPoco;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Models.Repository;
using Umbraco.Cms.Infrastructure.Persistence;
using Umbraco.Cms.Infrastructure.Scoping;
using Umbraco.Extensions;

namespace StatiGen.Core.Repositories;

/// <summary>
///     Repository for Build entities
/// </summary>
public class BuildRepository : IBuildRepository
{
    private readonly IScopeProvider _scopeProvider;

    public BuildRepository(IScopeProvider scopeProvider)
    {
        _scopeProvider = scopeProvider;
    }

    public IEnumerable<Build> GetAll()
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            Sql<ISqlContext> sql = scope.SqlContext.Sql().Select<BuildSave>().From<BuildSave>();

            IEnumerable<Build> result = scope.Database.Fetch<BuildSave>(sql).Select(x => new Build().PumpMembers(x));
            scope.Complete();
            return result;
        }
    }

    public IEnumerable<Build> GetBySite(int siteId)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            var sql = scope.SqlContext.Sql().Select<BuildSave>().From<BuildSave>()
                .Where<BuildSave>(x => x.SiteId == siteId)
                .OrderBy<BuildSave>(x => x.Id);

            IEnumerable<Build> result = scope.Database.Fetch<BuildSave>(sql).Select(x => new Build().PumpMembers(x));
            scope.Complete();
            return result;
        }
    }

    public Build? GetLatestBySite(int siteId)
    {
        return GetBySite(siteId).LastOrDefault();
    }

    public Build? GetById(int id)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            var sql = scope.SqlContext.Sql().Select<BuildSave>().From<BuildSave>()
                .Where<BuildSave>(r => r.Id == id);

            // When no row has this id, FirstOrDefault gives null and the method returns null
            // instead of mapping.
            BuildSave? item = scope.Database.Fetch<BuildSave>(sql).FirstOrDefault();
            scope.Complete();
            return item != null ? new Build().PumpMembers(item) : null;
        }
    }

    public Build Insert(Build data)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            // If the key returned by Insert does not parse as an int, the Id is set to 0.
            int.TryParse(scope.Database.Insert(data.ToSave()).ToString(), out var id);

            data.Id = id;
            scope.Complete();
            return data;
        }
    }

    public Build Update(int id, Build data)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            // The id argument replaces any Id already on the model before the save, so the row
            // that is saved is the one with this id.
            data.Id = id;
            scope.Database.Save(data.ToSave());
            scope.Complete();
            return data;
        }
    }

    public void Delete(int id)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            scope.Database.Delete<BuildSave>(id);
            scope.Complete();
        }
    }

    public void Delete(int[] ids)
    {
        using (IScope scope = _scopeProvider.CreateScope())
        {
            foreach (var id in ids)
            {
                scope.Database.Delete<BuildSave>(id);
            }

            scope.Complete();
        }
    }

    public Build? GetLatestBuild(int siteId)
    {
        return GetLatestBySite(siteId);
    }

    public Build? GetLatestSuccessfulBuild(int siteId)
    {
        // Only the exact status "success" counts, and the newest such build by Id is returned, or
        // null if there is none.
        return GetBySite(siteId).LastOrDefault(x => x.Status == "success");
    }

    /// <summary>
    ///     The newest full build of the site that did not end in an error
    /// </summary>
    public Build? GetLatestFullBuild(int siteId)
    {
        return GetBySite(siteId).LastOrDefault(x => x.BuildType == "full" && x.Status != "error");
    }

    /// <summary>
    ///     The builds from the latest full build on (all of them where there is none), oldest first
    /// </summary>
    public List<Build> GetSiteBuildsSinceLastFull(int siteId)
    {
        return GetSiteBuildsFromLastFullUntilBuildId(siteId, int.MaxValue);
    }

    /// <summary>
    ///     The builds from the newest full build at or before the given build up to that build, oldest first
    /// </summary>
    public List<Build> GetSiteBuildsFromLastFullUntilBuildId(int siteId, int buildId)
    {
        var builds = GetBySite(siteId).Where(x => x.Id <= buildId).ToList();
        // Example: take ids 1 (full, success), 2 (incremental), 3 (full, error) and 4
        // (incremental) with buildId 4. Build 3 is skipped because it errored, so lastFull is 1
        // and the result is 1, 2, 3, 4. With buildId 2 the result is 1, 2. A full build with any
        // status other than "error" can be the start.
        var lastFull = builds.LastOrDefault(x => x.BuildType == "full" && x.Status != "error");

        // When no full build qualifies, lastFull is null and every build up to buildId is kept.
        return builds.Where(x => lastFull == null || x.Id >= lastFull.Id).ToList();
    }

    public List<Build> GetSuccessfulSiteBuildsFromLastFullUntilBuildId(int siteId, int buildId)
    {
        // The status filter runs after the range is fixed, so a starting full build whose status
        // is neither "error" nor "success" still sets the range but is left out of the result.
        return GetSiteBuildsFromLastFullUntilBuildId(siteId, buildId).Where(x => x.Status == "success").ToList();
    }
}
