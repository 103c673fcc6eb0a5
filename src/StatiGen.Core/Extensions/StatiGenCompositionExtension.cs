/*
 * Gives the composer one named entry point per pluggable collection. Each method asks the Umbraco
 * builder for the collection builder of that type; Umbraco creates and registers it on the first
 * call and returns the same one on later calls. Appends made across separate calls therefore add
 * to a single collection.
 */
using StatiGen.Core.Builders;
using Umbraco.Cms.Core.DependencyInjection;

namespace StatiGen.Core.Extensions;

public static class StatiGenCompositionExtension
{
    public static DeployerCollectionBuilder StatiGenDeployers(this IUmbracoBuilder builder)
        => builder.WithCollectionBuilder<DeployerCollectionBuilder>();

    public static BuilderCollectionBuilder StatiGenBuilders(this IUmbracoBuilder builder)
        => builder.WithCollectionBuilder<BuilderCollectionBuilder>();

    public static PostBuildActionCollectionBuilder StatiGenPostBuildActions(this IUmbracoBuilder builder)
        => builder.WithCollectionBuilder<PostBuildActionCollectionBuilder>();

    public static PostDeployActionCollectionBuilder StatiGenPostDeployActions(this IUmbracoBuilder builder)
        => builder.WithCollectionBuilder<PostDeployActionCollectionBuilder>();

    public static TransformerCollectionBuilder StatiGenTransformers(this IUmbracoBuilder builder)
        => builder.WithCollectionBuilder<TransformerCollectionBuilder>();

    public static RelatedContentCollectionBuilder StatiGenRelatedContentFinders(this IUmbracoBuilder builder)
        => builder.WithCollectionBuilder<RelatedContentCollectionBuilder>();
}
