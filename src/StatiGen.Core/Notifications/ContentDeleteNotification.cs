/*
 * Handles content deletion by finding the configured site each deleted node belongs to, recording
 * a pending deletion for that site, and removing the generated page when the site auto-publishes.
 * Handle loads every site once, then for each deleted node calls GetSite, which first looks for a
 * site whose root is the node itself and otherwise matches against the node's ancestor ids.
 * Relationship cleanup and republishing of related content run for every deleted node, whether or
 * not a site matched.
 */
using Microsoft.Extensions.Logging;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Repositories;
using StatiGen.Core.Services;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Extensions;

namespace StatiGen.Core.Notifications
{
    public class ContentDeleteNotification : INotificationHandler<ContentDeletingNotification>
    {
        private readonly ILogger<ContentDeleteNotification> _logger;
        private readonly IBuildService _buildService;
        private readonly ISiteRepository _siteRepository;
        private readonly IPendingChangeService _pendingChangeService;
        private readonly IContentRelationshipService _contentRelationshipService;

        public ContentDeleteNotification(
            ILogger<ContentDeleteNotification> logger,
            IBuildService buildService,
            ISiteRepository siteRepository,
            IPendingChangeService pendingChangeService,
            IContentRelationshipService contentRelationshipService)
        {
            _buildService = buildService;
            _siteRepository = siteRepository;
            _logger = logger;
            _pendingChangeService = pendingChangeService;
            _contentRelationshipService = contentRelationshipService;
        }

        public void Handle(ContentDeletingNotification notification)
        {
            // Sites are read once per notification and reused for every deleted node, so GetSite
            // filters an in-memory list instead of querying per node.
            var sites = _siteRepository.GetAll().ToList();

            foreach (var node in notification.DeletedEntities)
            {
                var site = GetSite(sites, node);

                if (site != null)
                {
                    // The pending deletion is recorded whether or not AutoPublish is on; only the
                    // page removal depends on it.
                    UpdatePendingChange(site, node);

                    if (site.AutoPublish)
                    {
                        _buildService.RemovePage(node.Id);
                    }
                }

                // Runs even when no site matched: the node's own relationships are removed first,
                // and then PublishRelatedContent is called with the same id.
                _contentRelationshipService.Remove(node.Id);
                _contentRelationshipService.PublishRelatedContent(node.Id);
            }
        }

        private Site? GetSite(IEnumerable<Site> sites, IContent node)
        {
            // The first pass matches only a node that is itself a root: a "single" site's
            // SiteRootNode, or any MultiSite entry of a "multi" site. For example, deleting node
            // 1050 when a single site has SiteRootNode 1050 returns that site without reading
            // ancestors.
            var site = sites.FirstOrDefault(x => (x.Mode == "single" && node.Id == x.SiteRootNode)
                || (x.Mode == "multi" && x.MultiSite.Any(y => y.Id == node.Id)));

            if (site == null)
            {
                // Fallback for descendants. A node 1234 with ancestors [-1, 1050, 1100] matches
                // the single site rooted at 1050. With null or empty ancestors the error is logged
                // and null is returned, so Handle skips the site-specific steps.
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

            return site;
        }

        private void UpdatePendingChange(Site site, IContent node)
        {
            _pendingChangeService.Deleted(site.Id, node.Id);
        }
    }
}
