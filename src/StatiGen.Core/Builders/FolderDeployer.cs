/*
 * Copies a site's built files into a local folder by walking a list of actions. A remove action
 * deletes the target file; any other action reads the source bytes from the store and writes them
 * under the folder. Both public entry points share one routine, and they differ only in whether
 * files already recorded as deployed with the same content are skipped. Each write or removal is
 * recorded with the deployed-file service and logged against the deploy id. The first exception
 * stops the loop, leaving earlier files in place, and the deploy reports false.
 */
using StatiGen.Core.Interfaces;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Models.Deployment;
using StatiGen.Core.Services;
using StatiGen.Core.Store;

namespace StatiGen.Core.Builders;

/// <summary>
///     Deploys the combined site to a folder on this machine, given by the site's deployer option 'path'
/// </summary>
public class FolderDeployer : IDeployer
{
    public const string DeployerIdentifier = "9b2e7c41-6d3a-4f85-a0c9-5e1f2d3b4c70";
    public const string OptionPath = "path";

    private readonly IDeployedFileService _deployedFileService;
    private readonly IDeployLogService _deployLogService;
    private readonly IStore _store;

    public FolderDeployer(IDeployedFileService deployedFileService, IDeployLogService deployLogService, IStore store)
    {
        _deployedFileService = deployedFileService;
        _deployLogService = deployLogService;
        _store = store;
    }

    public Guid Identifier => Guid.Parse(DeployerIdentifier);

    public string Name => "Folder Deployer";

    public List<string> OptionListMandatory => new() { OptionPath };

    public List<string> OptionListOptional => new();

    public bool DeployAll(Deploy deploy, Site site, List<ActionObject> actions)
    {
        return Deploy(deploy, site, actions, false);
    }

    public bool DeployChanges(Deploy deploy, Site site, List<ActionObject> actions)
    {
        return Deploy(deploy, site, actions, true);
    }

    private bool Deploy(Deploy deploy, Site site, List<ActionObject> actions, bool changesOnly)
    {
        // Without a non-blank 'path' option nothing is touched and the deploy fails; the key is
        // the one OptionListMandatory declares.
        if (!site.DeployerOptions.TryGetValue(OptionPath, out var path) || string.IsNullOrWhiteSpace(path))
        {
            _deployLogService.Error(deploy.Id, $"The deployer option '{OptionPath}' is missing");
            return false;
        }

        try
        {
            foreach (var action in actions)
            {
                var destination = Path.Combine(path, action.Destination);

                if (action.Action == ActionObject.ActionRemove)
                {
                    File.Delete(destination);
                    _deployedFileService.FileRemoved(site, action.Destination);
                    _deployLogService.Information(deploy.Id, $"Removed '{action.Destination}'");
                    continue;
                }

                var content = _store.FileGetBytes(action.Source);
                // The check runs after reading the content, so the comparison uses the bytes about
                // to be written; a full deploy skips it and rewrites every file.
                if (changesOnly && _deployedFileService.IsFileDeployed(site, action.Destination, content))
                {
                    continue;
                }

                // Nested folders such as deploy-root/deploy-child are created on demand before the
                // write.
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.WriteAllBytes(destination, content);
                _deployedFileService.FileDeployed(site, action.Destination, content);
                _deployLogService.Information(deploy.Id, $"Deployed '{action.Destination}'");
            }
        }
        catch (Exception ex)
        {
            _deployLogService.Error(deploy.Id, $"Could not deploy to '{path}': {ex.Message}");
            return false;
        }

        return true;
    }
}
