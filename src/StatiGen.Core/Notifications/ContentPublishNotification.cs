/*
 * Handles content publishing by pushing each published node onto a Hangfire background job that
 * rebuilds its static page. The job reloads the node, resolves its site the same way the delete
 * and unpublish handlers do, and records a pending Created or Updated change before building. It
 * also flags the site as needing a full build when the node's content type is listed in the app
 * settings. Afterwards it refreshes the node's stored content relationships and republishes
 * related content. Performance log entries are collected throughout a job and saved at its end.
 */
using Hangfire;
using Microsoft.Extensions.Logging;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Repositories;
using StatiGen.Core.Services;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Web;
using Umbraco.Extensions;

namespace StatiGen.Core.Notifications
{
    public class ContentPublishNotification : INotificationHandler<ContentPublishedNotification>
    {
        private readonly ILogger<ContentPublishNotification> _logger;
        private readonly IBuildService _buildService;
        private readonly ISiteRepository _siteRepository;
        private readonly IPendingChangeService _pendingChangeService;
        private readonly IContentRelationshipService _contentRelationshipService;
        private readonly ISettingsService _settingsService;
        private readonly IUmbracoContextFactory _umbracoContextFactory;
        private readonly IContentService _contentService;
        private readonly IPerformanceLoggingService _performanceLoggingService;

        public ContentPublishNotification(
            ILogger<ContentPublishNotification> logger,
            IBuildService buildService,
            ISiteRepository siteRepository,
            IPendingChangeService pendingChangeService,
            IContentRelationshipService contentRelationshipService,
            ISettingsService settingsService,
            IPerformanceLoggingService performanceLoggingService,
            IUmbracoContextFactory umbracoContextFactory,
            IContentService contentService)
        {
            _buildService = buildService;
            _siteRepository = siteRepository;
            _logger = logger;
            _pendingChangeService = pendingChangeService;
            _contentRelationshipService = contentRelationshipService;
            _settingsService = settingsService;
            _performanceLoggingService = performanceLoggingService;
            _umbracoContextFactory = umbracoContextFactory;
            _contentService = contentService;
        }
        public void Handle(ContentPublishedNotification notification)
        {
            HandleNodes(notification.PublishedEntities);
        }

        public void HandleNodes(IEnumerable<IContent> publishedEntities)
        {
            // This entry is written before any job runs; SaveLogs is called only inside
            // HandleNode.
            _performanceLoggingService.Log<ContentPublishNotification>("Loop over Published Entities");
            foreach(var node in publishedEntities)
            {
                // WasPropertyDirty reports changes from the save that just completed. A first
                // publish changes Published (or assigns an Id), so isNew is true and a Created
                // change is recorded later. Republishing content that was already published leaves
                // both unchanged, which gives an Updated change.
                var isNew = node.WasPropertyDirty(nameof(node.Id)) || node.WasPropertyDirty(nameof(node.Published));
                // Only the id and the flag go into the job, because Hangfire serializes the call's
                // arguments. HandleNode reloads the node from the content service when the job
                // runs.
                BackgroundJob.Enqueue(() => HandleNode(node.Id, isNew));
            }
        }
        /// <summary>
        /// Public so Hangfire can invoke it as the job method. isNew defaults to false, so a call
        /// without it records an Updated change.
        /// </summary>
        public void HandleNode(int nodeId, bool isNew = false)
        {
            // Background jobs run outside a web request, so an Umbraco context is ensured for the
            // duration of the job and disposed at the end of the method.
            using var ctx = _umbracoContextFactory.EnsureUmbracoContext();
            var node = _contentService.GetById(nodeId);
            _performanceLoggingService.Log<ContentPublishNotification>("Content Published");
            var config = _settingsService.GetAppSettings();
            _performanceLoggingService.Log<ContentPublishNotification>("Get All Sites");
            var sites = _siteRepository.GetAll().ToList();

            _performanceLoggingService.Log<ContentPublishNotification>($"Entity {node.Id}");
            var site = GetSite(sites, node);
            if (site != null)
            {
                // Pages are built only for nodes at or below the site's ContentRootNode, which is
                // a separate setting from the SiteRootNode used to find the site. Null ancestors
                // are treated as an empty list, so only the node-equals-root test can pass in that
                // case.
                var containsRoot = (node.GetAncestorIds() ?? new List<int>()).Contains(site.ContentRootNode) || node.Id == site.ContentRootNode;

                _performanceLoggingService.Log<ContentPublishNotification>($"Site is not null {node.Id}");
                // The pending change is recorded only when a build actually happens, unlike the
                // delete and unpublish handlers, which record one for any matched site.
                if (site.AutoPublish && containsRoot)
                {
                    UpdatePendingChange(site, node, isNew);
                    _performanceLoggingService.Log<ContentPublishNotification>($"Building Page {node.Id}");
                    _buildService.BuildPage(node.Id);
                    _performanceLoggingService.Log<ContentPublishNotification>($"Page Built {node.Id}");
                }
                // Independent of AutoPublish: publishing a listed content type blocks deploys
                // until a full build, and the flag and reason are persisted via Update.
                if (config.RebuildOnPublishedContentType.Contains(node.ContentType.Alias))
                {
                    site.DeployBlocked = true;
                    site.DeployBlockedReason = "You must perform a full build before deploying the site.";
                    _siteRepository.Update(site.Id, site);
                }
            }

            // Relationships are recomputed from the current document: related ids are read first,
            // the old set is removed, and then the fresh set is added. This reflects links that
            // were dropped as well as ones that were added.
            var relatedNodes = _contentRelationshipService.GetRelatedContentInDocument(node.Id);
            _contentRelationshipService.Remove(node.Id);
            _contentRelationshipService.Add(node.Id, relatedNodes);

            _contentRelationshipService.PublishRelatedContent(node.Id);
            _performanceLoggingService.SaveLogs();
        }

        private Site? GetSite(IEnumerable<Site> sites, IContent node)
        {
            _performanceLoggingService.Log<ContentPublishNotification>("Getting Site");
            // Root-level match first: a single site whose SiteRootNode is the node, or a multi
            // site with a MultiSite entry of that id.
            var site = sites.FirstOrDefault(x => (x.Mode == "single" && node.Id == x.SiteRootNode)
                || (x.Mode == "multi" && x.MultiSite.Any(y => y.Id == node.Id)));

            if (site == null)
            {
                // The ancestor fallback handles descendants. With no ancestors the error is logged
                // and null is returned, so HandleNode skips building and deploy blocking but still
                // updates relationships.
                var ancestorIds = node.GetAncestorIds()?.ToList();
                if (ancestorIds != null && ancestorIds.Any())
                {
                    site = sites.Where(x => (x.Mode == "single" && (ancestorIds.Contains(x.SiteRootNode) || node.Id == x.SiteRootNode))
                        || (x.Mode == "multi" && (x.MultiSite.Any(y => ancestorIds.Contains(y.Id)) || x.MultiSite.Any(y => y.Id == node.Id)))).ToList().FirstOrDefault();
                }
                else
                {
                    _logger.LogError("Statigen: ContentPublish: No ancestors found.");
                }
            }

            _performanceLoggingService.Log<ContentPublishNotification>("Finished Getting Site");
            return site;
        }

        private void UpdatePendingChange(Site site, IContent node, bool isNew)
        {
            _performanceLoggingService.Log<ContentPublishNotification>($"Update Pending Change {node.Id}");
            // isNew comes from HandleNodes, computed while the notification's entity still had its
            // dirty-property state.
            if (isNew)
            {
                _pendingChangeService.Created(site.Id, node.Id);
                _performanceLoggingService.Log<ContentPublishNotification>($"Pending Change Created {node.Id}");
            }
            else
            {
                _pendingChangeService.Updated(site.Id, node.Id);
                _performanceLoggingService.Log<ContentPublishNotification>($"Pending Change Updated {node.Id}");
            }
        }
    }
}
