using StatiGen.Core.Models.Data;

namespace StatiGen.Core.Interfaces;

public interface IPostBuildAction
{
    Guid Identifier { get; }
    string Name { get; }

    /// <summary>
    ///     Executes after a build process has finished
    /// </summary>
    /// <param name="buildId"></param>
    /// <param name="site"></param>
    /// <returns></returns>
    bool Action(int buildId, Site site);
}
