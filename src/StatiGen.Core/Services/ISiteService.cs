/*
 * Finds the site that a given content node belongs to, looked up by node id.
 */
using StatiGen.Core.Models.Data;

namespace StatiGen.Core.Services;

public interface ISiteService
{
    Site GetSiteByNode(int nodeId);
}
