/*
 * Wires the plugin into Umbraco at startup. It registers a component, a hosted cleanup service,
 * the plugin's pluggable collections with their default entries, three content notification
 * handlers, and the repositories and services. It then schedules recurring Hangfire maintenance
 * jobs. The collections are reached through the extension methods in StatiGenCompositionExtension.
 * Hangfire later creates the scheduled jobs from the interfaces registered here, so the
 * registrations and the job types must stay in step.
 */
using System.Linq;
using Cultiv.Hangfire;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using StatiGen.Core.BackgroundTasks;
using StatiGen.Core.Builders;
using StatiGen.Core.Components;
using StatiGen.Core.Extensions;
using StatiGen.Core.Interfaces;
using StatiGen.Core.Notifications;
using StatiGen.Core.Repositories;
using StatiGen.Core.Resolver;
using StatiGen.Core.Services;
using StatiGen.Core.Store;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Extensions;

namespace StatiGen.Core.Composers;

/// <summary>
/// Umbraco runs HangfireComposer before this one, and the static RecurringJob calls at the end of
/// Compose depend on Hangfire already being set up.
/// </summary>
[ComposeAfter(typeof(HangfireComposer))]
public class StatiGenComposer : IComposer
{
    public void Compose(IUmbracoBuilder builder)
    {
        builder.AddComponent<StatigenComponent>();

        // As a hosted service, CleanBuilds is started and stopped with the application host rather
        // than resolved on demand.
        builder.Services.AddHostedService<CleanBuilds>(); 
        // Append puts the default HTML builder at the end of the builder collection, so builders
        // appended elsewhere land after it; the folder deployer is added to the deployer
        // collection the same way.
        builder.StatiGenBuilders().Append<StaticHtmlBuilder>();
        builder.StatiGenDeployers().Append<FolderDeployer>();
        // These calls append nothing, but they still create and register their collection
        // builders, so each collection exists and can be injected even when it is empty.
        builder.StatiGenTransformers();
        builder.StatiGenRelatedContentFinders();
        builder.StatiGenPostBuildActions();
        builder.StatiGenPostDeployActions();

        // Every class in this assembly that implements IRelatedContentFinder is appended, so a new
        // finder is picked up without editing the composer; IsClass keeps the interface itself out
        // of the list.
        foreach (var type in GetType().Assembly.GetTypes()
                     .Where(x => x.Implements<IRelatedContentFinder>() && x.IsClass))
        {
            builder.StatiGenRelatedContentFinders().Append(type);
        }

        // Publishing is handled after the fact, while delete and unpublish use the "-ing"
        // notifications, which fire before the change is made.
        builder.AddNotificationHandler<Umbraco.Cms.Core.Notifications.ContentPublishedNotification, StatigenContentPublishNotification>();
        builder.AddNotificationHandler<Umbraco.Cms.Core.Notifications.ContentDeletingNotification, StatigenContentDeletedNotification>();
        builder.AddNotificationHandler<Umbraco.Cms.Core.Notifications.ContentUnpublishingNotification, StatigenContentUnpublishNotification>();

        // The store is transient, so each consumer gets a new instance; everything registered
        // below it is a singleton shared by the whole application.
        builder.Services.AddTransient<IStore, LocalFileSystemStore>();
        builder.Services.AddSingleton<IPerformanceLoggingService, PerformanceLoggingService>();
        builder.Services.AddSingleton<ISiteCombinerService, SiteCombinerService>();
        builder.Services.AddSingleton<IBuildRepository, BuildRepository>();
        builder.Services.AddSingleton<IBuildLogRepository, BuildLogRepository>();
        builder.Services.AddSingleton<ISiteRepository, SiteRepository>();
        builder.Services.AddSingleton<ISiteGroupRepository, SiteGroupRepository>();
        builder.Services.AddSingleton<IDeployRepository, DeployRepository>();
        builder.Services.AddSingleton<IDeployLogRepository, DeployLogRepository>();
        builder.Services.AddSingleton<IDeployedFileRepository, DeployedFileRepository>();
        builder.Services.AddSingleton<IPendingChangeRepository, PendingChangeRepository>();
        builder.Services.AddSingleton<IContentRelationshipRepository, ContentRelationshipRepository>();
        builder.Services.AddSingleton<IPermissionRepository, PermissionRepository>();
        builder.Services.AddSingleton<IAuditLogRepository, AuditLogRepository>();
        builder.Services.AddSingleton<ISiteService, SiteService>();
        builder.Services.AddSingleton<ISettingsService, SettingsService>();
        builder.Services.AddSingleton<IBuildLogService, BuildLogService>();
        builder.Services.AddSingleton<IDeployLogService, DeployLogService>();
        builder.Services.AddSingleton<IDeployedFileService, DeployedFileService>();
        builder.Services.AddSingleton<IPendingChangeService, PendingChangeService>();
        builder.Services.AddSingleton<IContentRelationshipService, ContentRelationshipService>();
        builder.Services.AddSingleton<IRelatedContentFinderPropertyResolver, RelatedContentFinderPropertyResolver>();
        builder.Services.AddSingleton<IAuditLogService, AuditLogService>();
        builder.Services.AddSingleton<IBuildService, BuildService>();
        builder.Services.AddSingleton<IDeployService, DeployService>();
        
        // Schedule recurring job to clean up stuck pending flags
        RecurringJob.AddOrUpdate<IBuildService>("statigen-build-clean-pending",
            x => x.ClearPendingStatus(),
            "*/10 * * * *"); // Every 10 minutes
        
        // Each job has a fixed id, so AddOrUpdate replaces the existing schedule on every start
        // instead of adding a duplicate. Hangfire resolves the named interface when the job runs,
        // so the matching service must be registered above.
        RecurringJob.AddOrUpdate<IDeployService>("statigen-deploy-clean-pending",
            x => x.ClearPendingStatus(),
            "*/10 * * * *"); // Every 10 minutes
        
        // Schedule recurring job to clean up old database build logs
        RecurringJob.AddOrUpdate<IBuildLogService>("statigen-build-log-clean",
            x => x.DeleteOldDatabaseLogs(60),
            "0 * * * *"); // Every hour
        
        // Schedule recurring job to clean up old database deploy logs
        RecurringJob.AddOrUpdate<IDeployLogService>("statigen-deploy-log-clean",
            x => x.DeleteOldDatabaseLogs(60),
            "0 * * * *"); // Every hour
        
        // Schedule recurring job to clean up old audit logs (365+ days)
        RecurringJob.AddOrUpdate<IAuditLogService>("statigen-audit-log-clean",
            x => x.DeleteOldLogs(365),
            "0 * * * *"); // Every hour
    }
}
