/*
 * Implements the store over one Azure Blob Storage container, where folders exist only as name
 * prefixes joined by '/'. The constructor reads the storage settings and connects once. If no
 * client could be made, the operations that touch the container throw instead of returning false.
 * Path helpers build names under "work" or "archive" in the form
 * groups/{group}/sites/{site}/builds/{build}. Each container operation first runs its path through
 * SanitisePath, so names built with Path.Combine on any OS match stored blob names.
 */
using System;
using System.IO;
using System.Linq;
using Azure.Identity;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.StaticFiles.Infrastructure;
using Microsoft.Extensions.Logging;
using StatiGen.Core.Models.AppSettings;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Repositories;
using StatiGen.Core.Services;

namespace StatiGen.Core.Store;

public class AzureBlobStorageStore : IStore
{
    private readonly ILogger<AzureBlobStorageStore> _logger;
    private readonly ISettingsService _settings;
    private readonly ISiteRepository _siteRepository;

    private readonly AzureBlobStorageOptions _azureBlobStorageOptions;
    /// <summary>
    /// Null when the container could not be reached or the connection type is not recognised. Each
    /// container operation checks it before doing anything.
    /// </summary>
    private readonly BlobContainerClient? _client;

    public AzureBlobStorageStore(ILogger<AzureBlobStorageStore> logger, ISettingsService settingsService, ISiteRepository siteRepository)
    {
        _logger = logger;
        _settings = settingsService;
        _siteRepository = siteRepository;

        var conf = _settings.GetAppSettings();
        _azureBlobStorageOptions = conf.Storage.AzureBlobStorage;
        _client = GetClient();
    }

    /// <summary>
    /// Uses shared-key credentials for "ConnectionDetails" and DefaultAzureCredential for
    /// "ManagedIdentity". In both cases a service call checks that the container already exists; if
    /// it does not, null is returned and nothing is created.
    /// </summary>
    private BlobContainerClient? GetClient()
    {
        var uri = string.Format("https://{0}.blob.core.windows.net/{1}", _azureBlobStorageOptions.AccountName, _azureBlobStorageOptions.ContainerName);

        if (_azureBlobStorageOptions.ConnectionType == "ConnectionDetails")
        {
            var client = new BlobContainerClient(new Uri(uri), new StorageSharedKeyCredential(_azureBlobStorageOptions.AccountName, _azureBlobStorageOptions.AccountKey));
            if (client.Exists())
            {
                return client;
            }
        }

        if (_azureBlobStorageOptions.ConnectionType == "ManagedIdentity")
        {
            var client = new BlobContainerClient(new Uri(uri), new DefaultAzureCredential());
            if (client.Exists())
            {
                return client;
            }
        }

        return null;
    }

    private string GetArchivePath()
    {
        // Default to 'archive/'
        return "archive";
    }

    private string GetWorkPath()
    {
        // Default to 'work/'
        return "work";
    }

    public string GetArchiveSiteGroupPath(SiteGroup siteGroup, string path = "")
    {
        var storePath = GetArchivePath();

        // Path.Combine skips an empty path, so group 4 with no path gives archive/groups/4. The
        // separator is the OS one, which SanitisePath later turns into '/'.
        return Path.Combine(storePath, "groups", siteGroup.Id.ToString(), path);
    }

    public string GetArchiveSitePath(Site site, string path = "")
    {
        var storePath = GetArchivePath();

        return Path.Combine(storePath, "groups", site.GroupId.ToString(), "sites", site.Id.ToString(), path);
    }

    public string GetArchiveBuildPath(Build build, string path = "")
    {
        // A build carries only its site id, so the site is loaded to get the group id. A missing
        // site is logged and gives null instead of a path.
        var site = _siteRepository.GetById(build.SiteId);
        if (site == null)
        {
            _logger.LogError($"Could not find the site {build.SiteId}");
            return null;
        }

        var storePath = GetArchivePath();

        return Path.Combine(storePath, "groups", site.GroupId.ToString(), "sites", site.Id.ToString(), "builds", build.Id.ToString(), path);
    }


    public string GetSiteGroupPath(SiteGroup siteGroup, string path = "")
    {
        var storePath = GetWorkPath();

        return Path.Combine(storePath, "groups", siteGroup.Id.ToString(), path);
    }

    public string GetSitePath(Site site, string path = "")
    {
        var storePath = GetWorkPath();

        return Path.Combine(storePath, "groups", site.GroupId.ToString(), "sites", site.Id.ToString(), path);
    }

    public string GetBuildPath(Build build, string path = "")
    {
        var site = _siteRepository.GetById(build.SiteId);
        if (site == null)
        {
            _logger.LogError($"Could not find the site {build.SiteId}");
            return null;
        }

        var storePath = GetWorkPath();

        return Path.Combine(storePath, "groups", site.GroupId.ToString(), "sites", site.Id.ToString(), "builds", build.Id.ToString(), path);
    }

    public bool CopyPath(string source, string destination)
    {
        source = SanitisePath(source);
        destination = SanitisePath(destination);

        // This check sits outside the try block, so a missing client reaches the caller as an
        // exception instead of becoming a false result.
        if (_client == null)
        {
            throw new Exception("Blob Storage Client is not available");
        }

        try
        {
            // The trailing '/' stops a prefix such as work/1 from also matching work/10. With no
            // delimiter, the listing returns every blob under the prefix, nested ones included.
            var items = _client.GetBlobsByHierarchy(prefix: source.TrimEnd('/') + "/");
            foreach (var item in items)
            {
                if (item.IsBlob)
                {
                    var oldName = item.Blob.Name;
                    // Maps each name by swapping the source for the destination. For example,
                    // source work/a, destination archive/a and blob work/a/index.html give
                    // archive/a/index.html.
                    var newName = item.Blob.Name.Replace(source, destination);

                    var originalClient = GetBlobClient(oldName);
                    if (originalClient.Exists() == false)
                    {
                        throw new Exception("Blob could not be found.");
                    }

                    // Each blob is held wholly in memory. It is then rewound so Upload reads from
                    // the start instead of from the end of the downloaded data.
                    using var stream = new MemoryStream();
                    originalClient.DownloadTo(stream);

                    if (stream.CanSeek)
                    {
                        stream.Seek(0, SeekOrigin.Begin);
                    }

                    _client.GetBlobClient(newName).Upload(stream, overwrite: true);
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any failure stops the copy and returns false. Blobs already copied stay at the
            // destination.
            _logger.LogError(ex, "An exception occurred");
            return false;
        }
    }

    public bool CleanPath(string path)
    {
        path = SanitisePath(path);

        if (_client == null)
        {
            throw new Exception("Blob Storage Client is not available");
        }

        try
        {
            // Need to list all files and delete them individually
            var items = _client.GetBlobsByHierarchy(prefix: path.TrimEnd('/') + "/");
            foreach (var item in items)
            {
                if (item.IsBlob)
                {
                    var blobName = item.Blob.Name;
                    var blobClient = GetBlobClient(blobName);

                    // The existence check skips a blob that vanished after listing, so a delete
                    // error does not end the loop with false.
                    if (blobClient.Exists())
                    {
                        blobClient.Delete();
                    }
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An exception occurred");
            return false;
        }
    }

    public bool RemoveFile(string path)
    {
        path = SanitisePath(path);

        if (_client == null)
        {
            throw new Exception("Blob Storage Client is not available");
        }

        try
        {
            var blobClient = _client.GetBlobClient(path);
            // A missing blob counts as removed, so removing the same file twice still returns
            // true.
            if (blobClient.Exists() == false)
            {
                return true;
            }
            blobClient.Delete();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An exception occurred");
            return false;
        }
    }

    public bool DirectoryExists(string path)
    {
        path = SanitisePath(path);

        if (_client == null)
        {
            throw new Exception("Blob Storage Client is not available");
        }

        // True when at least one blob name starts with the path plus '/'; an empty folder cannot
        // exist here. Service errors are not caught in this method.
        if (_client.GetBlobsByHierarchy(prefix: path.TrimEnd('/') + "/").Any())
        {
            return true;
        }

        return false;
    }

    public bool DirectoryCreate(string path)
    {
        // Do nothing as there is no need to create it
        return true;
    }

    public bool FileExists(string path)
    {
        path = SanitisePath(path);
        if (_client == null)
        {
            throw new Exception("Blob Storage Client is not available");
        }

        // Lists every blob in the container and compares whole names exactly. The cost grows with
        // container size, and case must match.
        if (_client.GetBlobs().Any(x => x.Name.Equals(path)))
        {
            return true;
        }

        return false;
    }

    public bool FileSave(string path, string content)
    {
        path = SanitisePath(path);
        if (_client == null)
        {
            throw new Exception("Blob Storage Client is not available");
        }

        try
        {
            var blobClient = GetBlobClient(path);

            // An existing blob is overwritten; a new blob is uploaded without the overwrite flag.
            if (blobClient.Exists())
            {
                blobClient.Upload(new BinaryData(content), overwrite: true);
            }
            else
            {
                blobClient.Upload(new BinaryData(content));
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An exception occurred");
            return false;
        }
    }

    public bool FileSave(string path, byte[] content)
    {
        path = SanitisePath(path);
        if (_client == null)
        {
            throw new Exception("Blob Storage Client is not available");
        }

        try
        {
            // This byte overload always uploads with overwrite and skips the existence check.
            _client.GetBlobClient(path).Upload(new BinaryData(content), overwrite: true);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An exception occurred");
            return false;
        }
    }

    /// <summary>
    /// Picks the MIME type from the file extension alone, so index.html gives text/html. Unknown or
    /// missing extensions fall back to application/octet-stream.
    /// </summary>
    public string FileGetContentType(string path)
    {
        var defaultContentType = "application/octet-stream";
        var provider = new FileExtensionContentTypeProvider();

        if (!provider.TryGetContentType(path, out var contentType))
        {
            contentType = defaultContentType;
        }

        return contentType;
    }

    /// <summary>
    /// Turns an OS path into a blob name: \work\groups\1\ becomes work/groups/1. Blob names in this
    /// store use '/' with no leading or trailing separator.
    /// </summary>
    private string SanitisePath(string path)
    {
        path = path.Replace('\\', '/');
        path = path.TrimEnd('/');
        path = path.TrimStart('/');

        return path;
    }

    private BlobClient GetBlobClient(string path)
    {
        // Sanitises again, so callers may pass raw or already-clean paths.
        path = SanitisePath(path);

        if (_client == null)
        {
            throw new Exception("Blob Storage Client is not available");
        }

        return _client.GetBlobClient(path);
    }
}
