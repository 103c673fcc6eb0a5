/*
 * Runs a deployment for a site, sending only changes unless told otherwise, and returns an
 * integer.
 */
namespace StatiGen.Core.Services;

public interface IDeployService
{
    int Deploy(int siteId, bool changesOnly = true);
    bool ClearPendingStatus();
}
