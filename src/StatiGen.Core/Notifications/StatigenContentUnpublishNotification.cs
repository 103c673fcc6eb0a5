/*
 * Handles each node being unpublished synchronously, without a background job. For each node it
 * finds the site, records an unpublished pending change, and removes the built page when the site
 * auto-publishes; it then drops the node's stored content relationships and republishes related
 * content. Sites are loaded once and shared by every node in the notification.
 */
using Microsoft.Extensions.Logging;
using StatiGen.Core.Models;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Repositories;
using StatiGen.Core.Services;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using Umbraco.Cms.Core.Web;
using Umbraco.Cms.Core.Security;
using Umbraco.Extensions;
using Umbraco.Cms.Web.Common.PublishedModels;
using Umbraco.Cms.Web.Common.DependencyInjection;

namespace StatiGen.Core.Notifications
{

    /// <summary>
    /// Subscribes to the unpublishing notification, which Umbraco raises before the unpublish takes
    /// effect.
    /// </summary>
    public class StatigenContentUnpublishNotification : INotificationHandler<ContentUnpublishingNotification>
    {
        private readonly ILogger<StatigenContentUnpublishNotification> _logger;
        private readonly IBuildService _buildService;
        private readonly ISiteRepository _siteRepository;
        private readonly IPendingChangeService _pendingChangeService;
        private readonly IContentService _contentService;
        private readonly IContentRelationshipService _contentRelationshipService;
        public StatigenContentUnpublishNotification(
            ILogger<StatigenContentUnpublishNotification> logger,
            IBuildService buildService,
            ISiteRepository siteRepository,
            IPendingChangeService pendingChangeService,
            IContentService contentService,
            IContentRelationshipService contentRelationshipService
        )
        {
            _buildService = buildService;
            _siteRepository = siteRepository;
            _logger = logger;
            _pendingChangeService = pendingChangeService;
            _contentService = contentService;
            _contentRelationshipService = contentRelationshipService;
        }

        public void Handle(ContentUnpublishingNotification notification)
        {
            var sites = _siteRepository.GetAll().ToList();
            foreach (var node in notification.UnpublishedEntities)
            {
                var site = GetSite(sites, node);
                if (site is not null)
                {
                    // Unlike publishing, the pending change is recorded whether or not the site
                    // auto-publishes, and no ContentRootNode check is made.
                    UpdatePendingChange(site, node);

                    if (site.AutoPublish)
                    {
                        _buildService.RemovePage(node.Id);
                    }
                }

                // Runs even when no site matched; stored relationships are only removed here and
                // not rebuilt.
                _contentRelationshipService.Remove(node.Id);
                // publish related content
                _contentRelationshipService.PublishRelatedContent(node.Id);
            }
        }

        /// <summary>
        /// Same two-pass lookup as the publish handler: an exact root match first, then an ancestor
        /// match, with the first site in list order winning. Nodes without ancestors log an error,
        /// whose text names ContentPublish, and yield null.
        /// </summary>
        private Site? GetSite(IEnumerable<Site> sites, IContent node)
        {
            var site = sites.FirstOrDefault(x => ((x.Mode == "single" && node.Id == x.SiteRootNode) || (x.Mode == "multi" && x.MultiSite.Any(y => y.Id == node.Id))));
            if (site is null)
            {
                var ancestorIds = node.GetAncestorIds()?.ToList();
                if (ancestorIds is not null && ancestorIds.Any())
                {
                    site = sites.Where(x => ((x.Mode == "single" && (ancestorIds.Contains(x.SiteRootNode) || node.Id == x.SiteRootNode)) || (x.Mode == "multi" && (x.MultiSite.Any(y => ancestorIds.Contains(y.Id)) || x.MultiSite.Any(y => y.Id == node.Id))))).ToList().FirstOrDefault();
                }
                else
                {
                    _logger.LogError("Statigen: ContentPublish: No ancestors found.");
                }
            }

            return site;
        }

        private void UpdatePendingChange(Site site, IContent node)
        {
            // Records the node as unpublished for the matched site.
            _pendingChangeService.Unpublished(site.Id, node.Id);
        }
    }

}
