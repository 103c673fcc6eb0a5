/*
 * Produces the list of deployment actions for one site within a site group for a given deploy.
 */
using StatiGen.Core.Models.Data;
using StatiGen.Core.Models.Deployment;

namespace StatiGen.Core.Services;

public interface ISiteCombinerService
{
    List<ActionObject> GetDeploymentActions(SiteGroup siteGroup, Site deploySite, Deploy deploy);
}
