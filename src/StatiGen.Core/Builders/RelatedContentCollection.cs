using StatiGen.Core.Interfaces;

namespace StatiGen.Core.Builders;

/// <summary>
/// Ordered set of IRelatedContentFinder implementations, filled by RelatedContentCollectionBuilder
/// during composition.
/// </summary>
public class RelatedContentCollection : Umbraco.Cms.Core.Composing.BuilderCollectionBase<IRelatedContentFinder>
{
    public RelatedContentCollection(Func<IEnumerable<IRelatedContentFinder>> items) : base(items)
    {
    }
}

public class RelatedContentCollectionBuilder :
    // we need this intermediate class to get access to the internal ctor
    // throw in our own type so we can't be mixed with other builders
    Umbraco.Cms.Core.Composing.OrderedCollectionBuilderBase<RelatedContentCollectionBuilder,
        RelatedContentCollection,
        IRelatedContentFinder>
{
    /// <summary>
    /// Returns the concrete builder type so chained calls keep this type.
    /// </summary>
    protected override RelatedContentCollectionBuilder This => this;
}
