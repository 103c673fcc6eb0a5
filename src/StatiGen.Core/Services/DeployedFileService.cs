/*
 * Tracks, per site and path, an MD5 checksum of the file content last deployed, so later deploys
 * can tell new, changed and removed files apart. FileDeployed and FileRemoved keep the repository
 * rows in step with what was sent. IsFileNew and IsFileDeployed compare a candidate file against
 * those rows. GetPendingChanges walks the latest successful build's files in the store and sorts
 * them into created, updated and deleted lists.
 */
using System.Security.Cryptography;
using StatiGen.Core.Models;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Repositories;
using StatiGen.Core.Store;

namespace StatiGen.Core.Services;

public class DeployedFileService : IDeployedFileService
{
    private readonly IDeployedFileRepository _deployedFileRepository;
    private readonly IStore _store;
    private readonly IBuildRepository _buildRepository;

    public DeployedFileService(IDeployedFileRepository deployedFileRepository, IStore store, IBuildRepository buildRepository)
    {
        _deployedFileRepository = deployedFileRepository;
        _store = store;
        _buildRepository = buildRepository;
    }

    public void FileDeployed(Site site, string path, byte[] fileContents)
    {
        using var md5 = MD5.Create();

        // The checksum is the Base64 text of the 16-byte MD5 hash, so it is always 24 characters,
        // and identical bytes always give the same string.
        var checksum = Convert.ToBase64String(md5.ComputeHash(fileContents));

        // Upsert keyed on site and path: an existing row gets only its Checksum replaced, and
        // otherwise a new row is inserted.
        var deployedFile = _deployedFileRepository.GetBySiteAndPath(site.Id, path);

        if (deployedFile != null)
        {
            deployedFile.Checksum = checksum;

            _deployedFileRepository.Update(deployedFile.Id, deployedFile);
        }
        else
        {
            _deployedFileRepository.Insert(new DeployedFile
            {
                SiteId = site.Id,
                Path = path,
                Checksum = checksum
            });
        }
    }

    public void FileRemoved(Site site, string path)
    {
        // A path that was never recorded is ignored.
        var deployedFile = _deployedFileRepository.GetBySiteAndPath(site.Id, path);

        if (deployedFile != null)
        {
            _deployedFileRepository.Delete(deployedFile.Id);
        }
    }

    public IEnumerable<DeployedFile> GetDeployedFiles(Site site)
    {
        return _deployedFileRepository.GetBySiteId(site.Id);
    }

    public bool IsFileNew(Site site, string path)
    {
        var deployedFile = _deployedFileRepository.GetBySiteAndPath(site.Id, path);

        if (deployedFile != null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns true only when a row exists for the path and its checksum matches these bytes. Both
    /// a missing row and a checksum mismatch give false.
    /// </summary>
    public bool IsFileDeployed(Site site, string path, byte[] fileContents)
    {
        using var md5 = MD5.Create();

        var checksum = Convert.ToBase64String(md5.ComputeHash(fileContents));

        var deployedFile = _deployedFileRepository.GetBySiteAndPath(site.Id, path);

        if (deployedFile != null)
        {
            return checksum == deployedFile.Checksum;
        }

        return false;
    }

    public DeployChanges GetPendingChanges(Site site)
    {
        var changes = new DeployChanges();
        var deployedFiles = _deployedFileRepository.GetBySiteId(site.Id).ToList();
        var build = _buildRepository.GetLatestSuccessfulBuild(site.Id);
        // With no successful build, buildPath is null and buildFiles is empty, so every deployed
        // file is reported as deleted.
        var buildPath = build != null ? _store.GetBuildPath(build) : null;
        // Backslashes are turned into forward slashes so the store's paths can be compared with
        // stored paths. __removal.txt is left out of the comparison.
        var buildFiles = buildPath != null
            ? _store.FileList(buildPath).Select(x => x.Replace('\\', '/')).Where(x => x != "__removal.txt").ToList()
            : new List<string>();

        // Example: deployed rows {a.html, b.html} and build files {a.html with new content,
        // c.html} give Created c.html, Updated a.html and Deleted b.html.
        foreach (var file in buildFiles)
        {
            var deployedFile = deployedFiles.FirstOrDefault(x => x.Path == file);
            if (deployedFile == null)
            {
                changes.Created.Add(file);
            }
            else if (!IsFileDeployed(site, file, _store.FileGetBytes(Path.Combine(buildPath!, file))))
            {
                changes.Updated.Add(file);
            }
        }

        changes.Deleted.AddRange(deployedFiles.Select(x => x.Path).Where(x => !buildFiles.Contains(x)));

        return changes;
    }
}
