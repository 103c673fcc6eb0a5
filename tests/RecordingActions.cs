using System.Collections.Concurrent;
using StatiGen.Core.Interfaces;
using StatiGen.Core.Models.Data;

namespace StatiGen.Tests;

/// <summary>
///     Post-build and post-deploy actions that record each call, as a site developer's actions would run
/// </summary>
public class SelectedAction : IPostBuildAction, IPostDeployAction
{
    public const string Id = "0a4d6c1e-7f35-4b2a-8e91-c3d5f7a9b111";
    /// <summary>
    /// Static and shared by the whole run, so tests filter by name and id. Concurrent because calls
    /// may come from background job threads.
    /// </summary>
    public static readonly ConcurrentBag<(string Action, int Id, int SiteId)> Calls = new();

    public virtual Guid Identifier => Guid.Parse(Id);
    public string Name => GetType().Name;

    public bool Action(int buildId, Site site)
    {
        Calls.Add((Name, buildId, site.Id));
        return true;
    }
}

/// <summary>
/// Differs only by Identifier. Name comes from GetType, so its calls are recorded under its own
/// type name.
/// </summary>
public class UnselectedAction : SelectedAction
{
    public override Guid Identifier => Guid.Parse("0a4d6c1e-7f35-4b2a-8e91-c3d5f7a9b222");
}
