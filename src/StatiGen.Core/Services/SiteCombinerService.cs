/*
 * Builds the file actions for deploying a site group. Each file path from the included builds
 * becomes one update action that carries the id of every site whose build has that file. Files
 * already deployed for the deploying site that no build holds become remove actions. Paths are
 * keys in one dictionary, so the first build to add a path supplies its source.
 */
using StatiGen.Core.Models.Data;
using StatiGen.Core.Models.Deployment;
using StatiGen.Core.Repositories;
using StatiGen.Core.Store;

namespace StatiGen.Core.Services;

public class SiteCombinerService : ISiteCombinerService
{
    private readonly ISiteRepository _siteRepository;
    private readonly IBuildRepository _buildRepository;
    private readonly IDeployedFileService _deployedFileService;
    private readonly IStore _store;

    public SiteCombinerService(ISiteRepository siteRepository, IBuildRepository buildRepository,
        IDeployedFileService deployedFileService, IStore store)
    {
        _siteRepository = siteRepository;
        _buildRepository = buildRepository;
        _deployedFileService = deployedFileService;
        _store = store;
    }

    /// <summary>
    ///     Combines the builds of the sites in the group: the deploying site's build of the deployment, and the latest
    ///     successful build of each other site. The deploying site's files win.
    /// </summary>
    public List<ActionObject> GetDeploymentActions(SiteGroup siteGroup, Site deploySite, Deploy deploy)
    {
        var actions = new Dictionary<string, ActionObject>();

        // The deploying site's build is added first, so it supplies the source for any path shared
        // with another site. If the build id is not found, nothing is added for this site.
        AddBuildFiles(actions, deploySite.Id, _buildRepository.GetById(deploy.BuildId));

        foreach (var site in _siteRepository.GetAll().Where(x => x.GroupId == siteGroup.Id && x.Id != deploySite.Id))
        {
            AddBuildFiles(actions, site.Id, _buildRepository.GetLatestSuccessfulBuild(site.Id));
        }

        var result = actions.Values.ToList();

        foreach (var deployedFile in _deployedFileService.GetDeployedFiles(deploySite).Where(x => !actions.ContainsKey(x.Path)))
        {
            // A remove action has an empty source path and carries only the deploying site's id.
            result.Add(new ActionObject(ActionObject.ActionRemove, string.Empty, deployedFile.Path, deploySite.Id));
        }

        return result;
    }

    private void AddBuildFiles(Dictionary<string, ActionObject> actions, int siteId, Build? build)
    {
        var buildPath = build != null ? _store.GetBuildPath(build) : null;
        if (buildPath == null)
        {
            return;
        }

        // Backslashes are turned into forward slashes before the paths are used as keys, and
        // __removal.txt is left out of the actions.
        foreach (var file in _store.FileList(buildPath).Select(x => x.Replace('\\', '/')).Where(x => x != "__removal.txt"))
        {
            if (actions.TryGetValue(file, out var action))
            {
                action.SiteIds.Add(siteId);
            }
            else
            {
                actions.Add(file, new ActionObject(ActionObject.ActionUpdate, Path.Combine(buildPath, file), file, siteId));
            }
        }
    }
}
