/*
 * Reacts to content publishing by queuing one Hangfire job per published node. Inside that job it
 * finds the node's site, records a pending change, and rebuilds the page along with any URL
 * segments it used earlier. The handler call itself only captures the acting user and whether each
 * node is new, because the job reloads the node by id and loses that in-memory change tracking.
 * The job also blocks deploys when the node's content type is listed in settings, refreshes the
 * node's stored content relationships, republishes related content, and finally saves the timing
 * entries gathered along the way.
 */
using Hangfire;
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

namespace StatiGen.Core.Notifications
{

    /// <summary>
    /// ContentPublishedNotification is raised after publishing has completed, so its entities still
    /// carry the property changes that the publish made.
    /// </summary>
    public class StatigenContentPublishNotification : INotificationHandler<ContentPublishedNotification>
    {
        private readonly ILogger<StatigenContentPublishNotification> _logger;
        private readonly IBuildService _buildService;
        private readonly ISiteRepository _siteRepository;
        private readonly IPendingChangeService _pendingChangeService;
        private readonly IContentRelationshipService _contentRelationshipService;
        private readonly ISettingsService _settingsService;
        private readonly IUmbracoContextFactory _umbracoContextFactory;
        private readonly IContentService _contentService;
        private readonly IPerformanceLoggingService _performanceLoggingService;
        private readonly IShortStringHelper _shortStringHelper;
        private readonly UrlSegmentProviderCollection _urlSegmentProviderCollection;
        private readonly IBackOfficeSecurityAccessor _backOfficeSecurityAccessor;
        public StatigenContentPublishNotification(
            ILogger<StatigenContentPublishNotification> logger,
            IBuildService buildService,
            ISiteRepository siteRepository,
            IPendingChangeService pendingChangeService,
            IContentRelationshipService contentRelationshipService,
            ISettingsService settingsService,
            IPerformanceLoggingService performanceLoggingService,
            IUmbracoContextFactory umbracoContextFactory,
            IContentService contentService,
            IShortStringHelper shortStringHelper,
            UrlSegmentProviderCollection urlSegmentProviderCollection,
            IBackOfficeSecurityAccessor backOfficeSecurityAccessor
            )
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
            _shortStringHelper = shortStringHelper;
            _urlSegmentProviderCollection = urlSegmentProviderCollection;
            _backOfficeSecurityAccessor = backOfficeSecurityAccessor;
        }

        public void Handle(ContentPublishedNotification notification)
        {
            HandleNodes(notification.PublishedEntities);
        }

        public void HandleNodes(IEnumerable<IContent> publishedEntities)
        {
            _performanceLoggingService.Log<StatigenContentPublishNotification>("Loop over Published Entities");

            // Stays -1 when no back-office user is available; otherwise the current user's id is
            // passed to the job and from there to the page build.
            var userId = -1;
            if (_backOfficeSecurityAccessor.BackOfficeSecurity?.CurrentUser is not null)
            {
                userId = _backOfficeSecurityAccessor.BackOfficeSecurity.CurrentUser.Id;
            }

            foreach (var node in publishedEntities)
            {
                // the published entity remembers what the publish changed; the job reloads the node, which does not
                var isNew = node.WasPropertyDirty("Id") || node.WasPropertyDirty("Published");
                // Only the node id and two plain values go into the job, so Hangfire can serialize
                // them; Hangfire then creates a handler instance to run HandleNode later, outside
                // this request.
                BackgroundJob.Enqueue(() => HandleNode(node.Id, userId, isNew));
            }
        }

        /// <summary>
        /// Body of the background job; the defaults of -100 for the user and not-new apply only
        /// when it is called without those arguments.
        /// </summary>
        public void HandleNode(int nodeId, int userId = -100, bool isNew = false)
        {
            // A background job has no request, so an Umbraco context is set up here for the
            // content calls and disposed when the method returns.
            using var ctx = _umbracoContextFactory.EnsureUmbracoContext();

            var node = _contentService.GetById(nodeId);

            _performanceLoggingService.Log<StatigenContentPublishNotification>("Content Published");

            var settings = _settingsService.GetAppSettings();

            _performanceLoggingService.Log<StatigenContentPublishNotification>("Get All Sites");

            var sites = _siteRepository.GetAll().ToList();

            _performanceLoggingService.Log<StatigenContentPublishNotification>($"Entity {node.Id}");
            var site = GetSite(sites, node);
            if (site is not null)
            {
                // A node counts when its ancestor ids include the site's ContentRootNode or when
                // it is that node itself; for example, with a root of 1050, a node whose ancestors
                // are 1040 and 1050 qualifies, while one under 1040 alone does not.
                var isDescendant = (node.GetAncestorIds()?.ToList() ?? new List<int>()).Contains(site.ContentRootNode) || node.Id == site.ContentRootNode;

                _performanceLoggingService.Log<StatigenContentPublishNotification>($"Site is not null {node.Id}");

                if (site.AutoPublish && isDescendant)
                {
                    // Pending changes are recorded here only for auto-publishing sites, and before
                    // the page is built.
                    UpdatePendingChange(site, node, isNew);

                    _performanceLoggingService.Log<StatigenContentPublishNotification>($"Building Page {node.Id}");


                    var segmentsToBuild = new List<string>();

                    // Up to 30 version ids are fetched and sorted ascending, and consecutive
                    // versions are compared, so each URL segment the page had before a rename is
                    // collected and passed to the build.
                    var versionIds = _contentService.GetVersionIds(node.Id, 30).OrderBy(x => x).ToList();
                    if (versionIds.Count > 0)
                    {
                        IContent? lastVersion = null;

                        foreach (var version in versionIds)
                        {
                            var nextVersion = _contentService.GetVersion(version);
                            if (nextVersion is not null)
                            {
                                // The first version that loads only seeds the comparison.
                                if (lastVersion is null)
                                {
                                    lastVersion = nextVersion;
                                    continue;
                                }

                                var lastVersionUrlSegment = lastVersion.GetUrlSegment(_shortStringHelper, _urlSegmentProviderCollection) ?? string.Empty;
                                var nextVersionUrlSegment = nextVersion.GetUrlSegment(_shortStringHelper, _urlSegmentProviderCollection) ?? string.Empty;
                                if (lastVersionUrlSegment != nextVersionUrlSegment)
                                {
                                    // The earlier segment is stored without a leading slash, and
                                    // only once; for example, versions with segments about,
                                    // about-us and about add about, then about-us.
                                    var segment = lastVersionUrlSegment.TrimStart('/');
                                    if (lastVersionUrlSegment.IsNullOrWhiteSpace() == false && segmentsToBuild.Contains(segment) == false)
                                    {
                                        segmentsToBuild.Add(segment);
                                    }
                                }

                                // A version that fails to load is skipped, so the comparison
                                // carries on from the last one that did load.
                                lastVersion = nextVersion;
                            }
                        }
                    }


                    var urlSegment = node.GetUrlSegment(_shortStringHelper, _urlSegmentProviderCollection);
                    if (urlSegment.IsNullOrWhiteSpace() == false)
                    {
                        // The current segment is removed, so the list holds only segments the page
                        // no longer uses; in the example above, about is dropped and about-us
                        // remains.
                        segmentsToBuild = segmentsToBuild.Where(x => x != urlSegment.TrimStart('/')).ToList();
                    }

                    _buildService.BuildPage(node.Id, segmentsToBuild, userId);

                    _performanceLoggingService.Log<StatigenContentPublishNotification>($"Page Built {node.Id}");
                }

                // if node is in the rebuild on publish array, change DeployBlocked to true
                if (settings.RebuildOnPublishedContentType.Contains(node.ContentType.Alias) == true)
                {
                    // This runs for any node with a matching site, even when AutoPublish is off or
                    // the node lies outside ContentRootNode; the flag and its reason are saved
                    // through the repository straight away.
                    site.DeployBlocked = true;
                    site.DeployBlockedReason = "You must perform a full build before deploying the site.";

                    _siteRepository.Update(site.Id, site);
                }
            }

            // Relationships are refreshed even when no site matched. Links are read from the
            // node's current content, the stored links are removed, and the fresh set is added, so
            // references dropped by this publish do not linger.
            var rels = _contentRelationshipService.GetRelatedContentInDocument(node.Id);
            _contentRelationshipService.Remove(node.Id);
            _contentRelationshipService.Add(node.Id, rels);
            // publish related content
            _contentRelationshipService.PublishRelatedContent(node.Id);

            // Writes out the timing entries logged through the performance service.
            _performanceLoggingService.SaveLogs();
        }

        /// <summary>
        /// Looks first for a site whose root is the node itself: in single mode through
        /// SiteRootNode, in multi mode through any MultiSite entry. Failing that, it matches sites
        /// whose root is one of the node's ancestors. The first match in list order wins, and a
        /// Mode other than single or multi never matches. A node with no ancestors logs an error
        /// and yields null.
        /// </summary>
        private Site? GetSite(IEnumerable<Site> sites, IContent node)
        {
            _performanceLoggingService.Log<StatigenContentPublishNotification>("Getting Site");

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

            _performanceLoggingService.Log<StatigenContentPublishNotification>("Finished Getting Site");

            return site;
        }

        /// <summary>
        /// isNew chooses Created over Updated, so republishing existing content counts as an
        /// update.
        /// </summary>
        private void UpdatePendingChange(Site site, IContent node, bool isNew)
        {
            _performanceLoggingService.Log<StatigenContentPublishNotification>($"Update Pending Change {node.Id}");
            if (isNew)
            {
                _pendingChangeService.Created(site.Id, node.Id);
                _performanceLoggingService.Log<StatigenContentPublishNotification>($"Pending Change Created {node.Id}");
            }
            else
            {
                _pendingChangeService.Updated(site.Id, node.Id);
                _performanceLoggingService.Log<StatigenContentPublishNotification>($"Pending Change Updated {node.Id}");
            }
        }
    }

}
