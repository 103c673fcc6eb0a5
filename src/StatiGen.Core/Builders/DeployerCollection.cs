using StatiGen.Core.Interfaces;

namespace StatiGen.Core.Builders;

/// <summary>
/// Ordered set of IDeployer implementations, filled by DeployerCollectionBuilder during
/// composition.
/// </summary>
public class DeployerCollection : Umbraco.Cms.Core.Composing.BuilderCollectionBase<IDeployer>
{
    public DeployerCollection(Func<IEnumerable<IDeployer>> items) : base(items)
    {
    }
}

public class DeployerCollectionBuilder :
    // we need this intermediate class to get access to the internal ctor
    // throw in our own type so we can't be mixed with other builders
    Umbraco.Cms.Core.Composing.OrderedCollectionBuilderBase<DeployerCollectionBuilder, DeployerCollection,
        IDeployer>
{
    /// <summary>
    /// Returns the concrete builder type so chained calls keep this type.
    /// </summary>
    protected override DeployerCollectionBuilder This => this;
}
