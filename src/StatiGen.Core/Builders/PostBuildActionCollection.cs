using StatiGen.Core.Interfaces;

namespace StatiGen.Core.Builders;

/// <summary>
/// Ordered set of IPostBuildAction implementations, filled by PostBuildActionCollectionBuilder
/// during composition.
/// </summary>
public class PostBuildActionCollection : Umbraco.Cms.Core.Composing.BuilderCollectionBase<IPostBuildAction>
{
    public PostBuildActionCollection(Func<IEnumerable<IPostBuildAction>> items) : base(items)
    {
    }
}

public class PostBuildActionCollectionBuilder :
    // we need this intermediate class to get access to the internal ctor
    // throw in our own type so we can't be mixed with other builders
    Umbraco.Cms.Core.Composing.OrderedCollectionBuilderBase<PostBuildActionCollectionBuilder,
        PostBuildActionCollection, IPostBuildAction>
{
    /// <summary>
    /// Returns the concrete builder type so chained calls keep this type.
    /// </summary>
    protected override PostBuildActionCollectionBuilder This => this;
}
