using StatiGen.Core.Interfaces;

namespace StatiGen.Core.Builders;

/// <summary>
/// Ordered set of ITransformer implementations, filled by TransformerCollectionBuilder during
/// composition.
/// </summary>
public class TransformerCollection : Umbraco.Cms.Core.Composing.BuilderCollectionBase<ITransformer>
{
    public TransformerCollection(Func<IEnumerable<ITransformer>> items) : base(items)
    {
    }
}

public class TransformerCollectionBuilder :
    // we need this intermediate class to get access to the internal ctor
    // throw in our own type so we can't be mixed with other builders
    Umbraco.Cms.Core.Composing.OrderedCollectionBuilderBase<TransformerCollectionBuilder, TransformerCollection,
        ITransformer>
{
    /// <summary>
    /// Returns the concrete builder type so chained calls keep this type.
    /// </summary>
    protected override TransformerCollectionBuilder This => this;
}
