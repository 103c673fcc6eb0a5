using System.Collections.Generic;
using StatiGen.Core.Models.Data;

namespace StatiGen.Core.Store;

/// <summary>
/// Defines a gateway store to manage reading and writing site files
/// </summary>
public interface IStore
{
    /// <summary>
    /// Gets the path for a site group, optionally combined with a relative path
    /// </summary>
    /// <param name="siteGroup">The site group</param>
    /// <param name="path">An optional path relative to the site group</param>
    string GetSiteGroupPath(SiteGroup siteGroup, string path = "");
    
    /// <summary>
    /// Gets the path for a site, optionally combined with a relative path
    /// </summary>
    /// <param name="site">The site</param>
    /// <param name="path">An optional path relative to the site</param>
    string GetSitePath(Site site, string path = "");
    
    /// <summary>
    /// Gets the path for a build, optionally combined with a relative path
    /// </summary>
    /// <param name="build">The build</param>
    /// <param name="path">An optional path relative to the build</param>
    string GetBuildPath(Build build, string path = "");
    
    /// <summary>
    /// Copies paths from one place to another
    /// </summary>
    bool CopyPath(string source, string destination);

    /// <summary>
    /// Copy a single file from one place to another
    /// </summary>
    bool CopyFile(string source, string destination);

    /// <summary>
    /// Cleans a path by removing all folders and files
    /// </summary>
    /// <returns>True if the path exists and is removed successfully</returns>
    bool CleanPath(string path);
    
    /// <summary>
    /// Removes a file
    /// </summary>
    bool RemoveFile(string path);

    /// <summary>
    /// Gets a bulk list of files from a directory
    /// </summary>
    List<string> FileList(string path);

    /// <summary>
    /// Whether a directory exists
    /// </summary>
    bool DirectoryExists(string path);

    /// <summary>
    /// Create a directory, creating any parents needed as well
    /// </summary>
    bool DirectoryCreate(string path);
    
    /// <summary>
    /// Whether a file exists
    /// </summary>
    bool FileExists(string path);

    /// <summary>
    /// Saves a file to the store
    /// </summary>
    bool FileSave(string path, string content);

    /// <summary>
    /// Saves a file to the store
    /// </summary>
    bool FileSave(string path, byte[] content);
    
    /// <summary>
    /// Gets the mime type of the file
    /// </summary>
    /// <returns>The content-type string (if any)</returns>
    string FileGetContentType(string path);

    /// <summary>
    /// Gets the content of the file as bytes
    /// </summary>
    byte[] FileGetBytes(string path);

    /// <summary>
    /// Gets the content of the file as a string
    /// </summary>
    string FileGetString(string path);

    /// <summary>
    /// Gets the total size of a directory
    /// </summary>
    /// <returns>The size of the directory</returns>
    long GetDirectorySize(string path);
}
