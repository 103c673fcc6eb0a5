/*
 * Implements the store on the local disk, under the web host's content root and the configured
 * work path. Path helpers compose groups/{group}/sites/{site}/builds/{build} folders. The file
 * methods normalise separators with SanitisePath before touching the file system. Most operations
 * catch exceptions, log them and return false. The copy, listing, read and size methods let errors
 * reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.StaticFiles.Infrastructure;
using Microsoft.Extensions.Logging;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Repositories;
using StatiGen.Core.Services;

namespace StatiGen.Core.Store;

public class LocalFileSystemStore : IStore
{
    private readonly ILogger<LocalFileSystemStore> _logger;
    private readonly ISettingsService _settings;
    private readonly IWebHostEnvironment _webHostEnvironment;
    private readonly ISiteGroupRepository _siteGroupRepository;
    private readonly ISiteRepository _siteRepository;

    public LocalFileSystemStore(ILogger<LocalFileSystemStore> logger, ISettingsService settingsService, IWebHostEnvironment webHostEnvironment, ISiteGroupRepository siteGroupRepository, ISiteRepository siteRepository)
    {
        _logger = logger;
        _settings = settingsService;
        _webHostEnvironment = webHostEnvironment;
        _siteGroupRepository = siteGroupRepository;
        _siteRepository = siteRepository;
    }

    private string GetWorkPath()
    {
        // The settings are read on every call rather than once in the constructor.
        var settings = _settings.GetAppSettings();
        var storePath = settings.Storage.WorkPath;
        return SanitisePath(storePath);
    }

    public string GetSiteGroupPath(SiteGroup siteGroup, string path = "")
    {
        var storePath = GetWorkPath();

        // If the work path is fully qualified, Path.Combine drops the content root and uses the
        // work path as it is. A relative work path is placed under the content root.
        return Path.Combine(_webHostEnvironment.ContentRootPath, storePath, "groups", siteGroup.Id.ToString(), path);
    }

    public string GetSitePath(Site site, string path = "")
    {
        var storePath = GetWorkPath();

        return Path.Combine(_webHostEnvironment.ContentRootPath, storePath, "groups", site.GroupId.ToString(), "sites", site.Id.ToString(), path);
    }

    public string GetBuildPath(Build build, string path = "")
    {
        // The site is loaded for its group id. An unknown site is logged and gives null.
        var site = _siteRepository.GetById(build.SiteId);
        if (site == null)
        {
            _logger.LogError($"Could not find the site {build.SiteId}");
            return null;
        }

        var storePath = GetWorkPath();

        return Path.Combine(_webHostEnvironment.ContentRootPath, storePath, "groups", site.GroupId.ToString(), "sites", site.Id.ToString(), "builds", build.Id.ToString(), path);
    }

    public bool CopyPath(string source, string destination)
    {
        var dir = new DirectoryInfo(source);
        if (!dir.Exists)
            throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);

        // Subdirectories are listed before the destination is created, so a destination inside the
        // source is not copied into itself.
        DirectoryInfo[] dirs = dir.GetDirectories();

        // If the destination directory doesn't exist, create it
        Directory.CreateDirectory(destination);

        // Get the files in the directory and copy them to the new location
        var files = dir.GetFiles();
        foreach (var file in files)
        {
            string tempPath = Path.Combine(destination, file.Name);
            // Existing files at the destination are overwritten. Files that exist only in the
            // destination are left in place.
            file.CopyTo(tempPath, true);
        }

        // Recursively copy all subdirectories
        foreach (var subdir in dirs)
        {
            string tempPath = Path.Combine(destination, subdir.Name);
            // Recursion copies nested folders depth-first. A missing source throws
            // DirectoryNotFoundException, which is not caught here.
            CopyPath(subdir.FullName, tempPath);
        }

        return true;
    }

    public bool CopyFile(string source, string destination)
    {
        var file = new FileInfo(source);
        if (!file.Exists)
            throw new DirectoryNotFoundException("Source file not found: " + file.FullName);

        // If the destination directory doesn't exist, create it
        Directory.CreateDirectory(destination);

        // The destination is a folder, not a file name: copying a/b.txt to out gives out/b.txt.
        string tempPath = Path.Combine(destination, file.Name);
        file.CopyTo(tempPath, true);

        return true;
    }

    public bool CleanPath(string path)
    {
        // Method intended to clean a directory, hence a DirectoryInfo as opposed to a FileSystemInfo
        try
        {
            var info = new DirectoryInfo(path);
            if (info.Exists)
            {
                // Deletes the folder itself together with all its contents. A missing folder
                // counts as success.
                Directory.Delete(path, true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An exception occurred");
            return false;
        }

        return true;
    }

    public bool RemoveFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (info.Exists)
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An exception occurred");
            return false;
        }

        return true;
    }

    public List<string> FileList(string path)
    {
        var info = new DirectoryInfo(path);
        if (info.Exists)
        {
            // Returns every file below the path as a relative name. For example, root /w/b and
            // file /w/b/css/site.css give css/site.css, using the OS separator. A missing folder
            // gives an empty list.
            return Directory.GetFiles(path, "*.*", SearchOption.AllDirectories).Select(x => SanitisePath(Path.GetRelativePath(path, x))).ToList();
        }

        return new List<string>();
    }

    public bool DirectoryExists(string path)
    {
        try
        {
            return Directory.Exists(SanitisePath(path));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An exception occurred");
            return false;
        }
    }

    public bool DirectoryCreate(string path)
    {
        try
        {
            // CreateDirectory also creates missing parent folders and succeeds when the folder
            // already exists.
            var info = Directory.CreateDirectory(SanitisePath(path));
            if (info.Exists)
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not create directory '{Path}'", path);
            return false;
        }

        return false;
    }

    public bool FileExists(string path)
    {
        try
        {
            return File.Exists(SanitisePath(path));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An exception occurred");
            return false;
        }
    }

    public bool FileSave(string path, string content)
    {
        try
        {
            var fullPath = SanitisePath(path);

            // FileExists sanitises the raw path itself, so both calls refer to the same file. The
            // old file is deleted before writing. A missing parent folder makes the write throw,
            // which returns false.
            if (FileExists(path))
            {
                File.Delete(fullPath);
            }

            File.WriteAllText(fullPath, content);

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
        try
        {
            var fullPath = SanitisePath(path);

            if (FileExists(path))
            {
                File.Delete(fullPath);
            }

            // Same delete-then-write steps as the text overload, but writes raw bytes.
            File.WriteAllBytes(fullPath, content);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An exception occurred");
            return false;
        }
    }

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

    public byte[] FileGetBytes(string path)
    {
        var filePath = SanitisePath(path);
        var info = new FileInfo(filePath);
        if (info.Exists)
        {
            return File.ReadAllBytes(filePath);
        }

        // Null, not an empty array, signals a missing file. Read errors are not caught.
        return null;
    }

    public string? FileGetString(string path)
    {
        var filePath = SanitisePath(path);
        var info = new FileInfo(filePath);
        if (info.Exists)
        {
            return File.ReadAllText(filePath);
        }

        return null;
    }


    private string SanitisePath(string path)
    {
        path = path.Replace('\\', Path.DirectorySeparatorChar);
        path = path.Replace('/', Path.DirectorySeparatorChar);
        path = path.TrimEnd(Path.DirectorySeparatorChar);
        // Fully qualified paths keep their root, so /srv/out/ becomes /srv/out on Linux. On
        // Windows, \work\ is rooted but not fully qualified, so it becomes work.
        path = Path.IsPathFullyQualified(path) ? path : path.TrimStart(Path.DirectorySeparatorChar);

        return path;
    }

    public long GetDirectorySize(string path)
    {
        return GetDirSize(new DirectoryInfo(path));
    }


    /// <summary>
    /// Adds up file lengths recursively through every subfolder. It throws if the folder does not
    /// exist.
    /// </summary>
    private long GetDirSize(DirectoryInfo d)
    {
        long size = 0;

        // Add file sizes.
        FileInfo[] fis = d.GetFiles();
        foreach (FileInfo fi in fis)
        {
            size += fi.Length;
        }

        // Add subdirectory sizes.
        DirectoryInfo[] dis = d.GetDirectories();
        foreach (DirectoryInfo di in dis)
        {
            size += GetDirSize(di);
        }
        return size;
    }
}
