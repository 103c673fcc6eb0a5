/*
 * Contract for a deployment target that sends a list of actions for a site, either in full or as
 * changes only, and names the option keys it requires or accepts.
 */
using StatiGen.Core.Models.Data;
using StatiGen.Core.Models.Deployment;

namespace StatiGen.Core.Interfaces;

public interface IDeployer
{
    Guid Identifier { get; }
    string Name { get; }
    List<string> OptionListMandatory { get; }
    List<string> OptionListOptional { get; }
    bool DeployAll(Deploy deploy, Site site, List<ActionObject> actions);
    bool DeployChanges(Deploy deploy, Site site, List<ActionObject> actions);
}
