using StatiGen.Core.Interfaces;

namespace StatiGen.Core.Builders;

/// <summary>
/// Ordered set of IPostDeployAction implementations, filled by PostDeployActionCollectionBuilder
/// during composition.
/// </summary>
public class PostDeployActionCollection : Umbraco.Cms.Core.Composing.BuilderCollectionBase<IPostDeployAction>
{
    public PostDeployActionCollection(Func<IEnumerable<IPostDeployAction>> items) : base(items)
    {
    }
}

public class PostDeployActionCollectionBuilder :
    // we need this intermediate class to get access to the internal ctor
    // throw in our own type so we can't be mixed with other builders
    Umbraco.Cms.Core.Composing.OrderedCollectionBuilderBase<PostDeployActionCollectionBuilder,
        PostDeployActionCollection, IPostDeployAction>
{
    /// <summary>
    /// Returns the concrete builder type so chained calls keep this type.
    /// </summary>
    protected override PostDeployActionCollectionBuilder This => this;
}
