using StatiGen.Core.Interfaces;

namespace StatiGen.Core.Builders;

/// <summary>
/// Ordered set of IBuilder implementations, filled by BuilderCollectionBuilder during composition.
/// </summary>
public class BuilderCollection : Umbraco.Cms.Core.Composing.BuilderCollectionBase<IBuilder>
{
    public BuilderCollection(Func<IEnumerable<IBuilder>> items) : base(items)
    {
    }
}

public class BuilderCollectionBuilder :
    // we need this intermediate class to get access to the internal ctor
    // throw in our own type so we can't be mixed with other builders
    Umbraco.Cms.Core.Composing.OrderedCollectionBuilderBase<BuilderCollectionBuilder, BuilderCollection,
        IBuilder>
{
    /// <summary>
    /// Returns the concrete builder type so chained calls keep this type.
    /// </summary>
    protected override BuilderCollectionBuilder This => this;
}
