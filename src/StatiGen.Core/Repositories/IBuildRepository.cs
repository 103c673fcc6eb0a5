/*
 * Data access for build records, with queries that find the latest build of a kind for a site.
 */
using StatiGen.Core.Models.Data;

namespace StatiGen.Core.Repositories;

public interface IBuildRepository
{
    IEnumerable<Build> GetAll();
    IEnumerable<Build> GetBySite(int siteId);
    Build? GetLatestBySite(int siteId);
    Build? GetById(int id);
    Build Insert(Build data);
    Build Update(int id, Build data);
    void Delete(int id);
    void Delete(int[] id);
    Build? GetLatestBuild(int siteId);
    Build? GetLatestSuccessfulBuild(int siteId);
    Build? GetLatestFullBuild(int siteId);
    List<Build> GetSiteBuildsSinceLastFull(int siteId);
    /// <summary>
    /// CleanBuilds keeps every build from the successful variant up to the last deployed build,
    /// plus those from GetSiteBuildsSinceLastFull, and deletes the folders of all others.
    /// </summary>
    List<Build> GetSiteBuildsFromLastFullUntilBuildId(int siteId, int buildId);
    List<Build> GetSuccessfulSiteBuildsFromLastFullUntilBuildId(int siteId, int buildId);
}
