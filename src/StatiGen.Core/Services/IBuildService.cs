/*
 * Builds a whole site or one page, removes a page, and clears the pending status of builds.
 */
using StatiGen.Core.Models.Builder;

namespace StatiGen.Core.Services;

public interface IBuildService
{
    BuildResponse BuildSite(int siteId);
    BuildResponse BuildPage(int pageId, List<string>? oldSegments = null, int userId = -100);
    BuildResponse RemovePage(int pageId);
    bool ClearPendingStatus();
}
