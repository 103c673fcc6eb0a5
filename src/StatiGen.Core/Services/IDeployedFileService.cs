/*
 * Tracks which files have been deployed for a site, comparing path and byte contents to tell
 * whether a file is new or already deployed, and gathers pending changes.
 */
using StatiGen.Core.Models;
using StatiGen.Core.Models.Data;

namespace StatiGen.Core.Services;

public interface IDeployedFileService
{
    void FileDeployed(Site site, string path, byte[] fileContents);
    void FileRemoved(Site site, string path);
    bool IsFileDeployed(Site site, string path, byte[] fileContents);
    bool IsFileNew(Site site, string path);
    IEnumerable<DeployedFile> GetDeployedFiles(Site site);
    DeployChanges GetPendingChanges(Site site);
}
