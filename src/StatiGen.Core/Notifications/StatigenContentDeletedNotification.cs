/*
 * Reacts to Umbraco content deletions by finding, for each deleted node, the configured site it
 * belongs to. For a matching site it records a pending deletion and, when the site auto-publishes,
 * removes the built page. Sites are loaded once per notification through the site repository and
 * matched either directly against the node or through the node's ancestors. Relationship
 * bookkeeping runs for every deleted node, even one outside any site: its stored relationships are
 * removed and the content related to it is republished.
 */
using Microsoft.Extensions.Logging;
using StatiGen.Core.Repositories;
using StatiGen.Core.Services;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Extensions;

namespace StatiGen.Core.Notifications;

public class StatigenContentDeletedNotification : INotificationHandler<ContentDeletingNotification>
{
    private readonly ILogger<StatigenContentDeletedNotification> _logger;
    private readonly IBuildService _buildService;
    private readonly ISiteRepository _siteRepository;
    private readonly IPendingChangeService _pendingChangeService;
    private readonly IContentRelationshipService _contentRelationshipService;

    public StatigenContentDeletedNotification(ILogger<StatigenContentDeletedNotification> logger,
        IBuildService buildService,
        ISiteRepository siteRepository,
        IPendingChangeService pendingChangeService, IContentRelationshipService contentRelationshipService)
    {
        _buildService = buildService;
        _siteRepository = siteRepository;
        _logger = logger;
        _pendingChangeService = pendingChangeService;
        _contentRelationshipService = contentRelationshipService;
    }

    public void Handle(ContentDeletingNotification notification)
    {
        //check if siteroot or child of site root
        var sites = _siteRepository.GetAll().ToList();
        // Each deleted entity is handled on its own; when no site matches, only the pending-change
        // and page-removal steps are skipped.
        foreach (IContent? node in notification.DeletedEntities)
        {
            Models.Data.Site? site = GetSite(sites, node);
            if (site != null)
            {
                UpdatePendingChange(site, node);
                // Page removal happens only for auto-publishing sites; for other sites only the
                // pending change is recorded.
                if (site.AutoPublish)
                {
                    _buildService.RemovePage(node.Id);
                }
            }

            // Runs whether or not a site matched, so relationships are cleaned up even for nodes
            // outside every site.
            _contentRelationshipService.Remove(node.Id);
            _contentRelationshipService.PublishRelatedContent(node.Id);
        }
    }

    /// <summary>
    /// Returns the first site, in repository order, whose root is the node itself or one of its
    /// ancestors. Single mode compares SiteRootNode, and multi mode compares each MultiSite entry's
    /// Id. Example: node 1200 with ancestors 1100 and 1050 matches a single-mode site whose
    /// SiteRootNode is 1050.
    /// </summary>
    private Models.Data.Site? GetSite(IEnumerable<Models.Data.Site> sites, IContent node)
    {
        //check if siteroot or child of site root
        Models.Data.Site? site = sites.FirstOrDefault(x =>
            (x.Mode == "single" && node.Id == x.SiteRootNode) ||
            (x.Mode == "multi" && x.MultiSite.Any(x => x.Id == node.Id)));
        if (site == null)
        {
            // Ancestors are only looked up when no direct match exists; a node with no ancestors
            // logs an error and yields null.
            List<int>? ancestorIds = node.GetAncestorIds()?.ToList();
            if (ancestorIds != null && ancestorIds.Any())
            {
                site = sites
                    .Where(x => (x.Mode == "single" && (ancestorIds.Contains(x.SiteRootNode) || node.Id == x.SiteRootNode)) ||
                                (x.Mode == "multi" && (x.MultiSite.Any(y => ancestorIds.Contains(y.Id)) ||
                                                       x.MultiSite.Any(y => y.Id == node.Id))))
                    .ToList()
                    .FirstOrDefault();
            }
            else
            {
                _logger.LogError("Statigen: ContentPublish: No ancestors found.");
            }
        }

        return site;
    }

    private void UpdatePendingChange(Models.Data.Site site, IContent node)
    {
        _pendingChangeService.Deleted(site.Id, node.Id);
    }
}
