/*
 * Runs static-site builds for content sites: a full site build, an incremental build of one page
 * and its renamed subtree, and the removal of one page. Each public entry point takes an Umbraco
 * context, looks up the site, records a Build row and an audit entry where the code calls for one,
 * and finds the site's builder. It then merges earlier build folders into the new build's folder,
 * has the builder render or remove pages, and runs the site's selected post-build actions.
 * Failures after preparation go through FatalError, which marks the build as an error and blocks
 * deployment for the site. A full build that succeeds clears that block again.
 */
using Microsoft.Extensions.Logging;
using StatiGen.Core.Builders;
using StatiGen.Core.Interfaces;
using StatiGen.Core.Models.Builder;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Repositories;
using StatiGen.Core.Store;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.PublishedCache;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Web;
using Umbraco.Extensions;

namespace StatiGen.Core.Services
{
    /// <summary>
    /// Its public methods are BuildSite, BuildPage, RemovePage and ClearPendingStatus, each
    /// described above its own declaration.
    /// </summary>
    public class BuildService : IBuildService
    {

        private readonly ILogger<BuildService> _logger;
        /// <summary>
        /// A builder is chosen per site by matching its Identifier, as a string, against
        /// site.Builder.
        /// </summary>
        private readonly BuilderCollection _builderCollection;
        /// <summary>
        /// This is filtered per site by the identifiers in site.PostBuildActions.
        /// </summary>
        private readonly PostBuildActionCollection _postBuildActionCollection;
        private readonly IAuditLogService _auditLogService;
        private readonly ISiteRepository _siteRepository;
        private readonly ISiteGroupRepository _siteGroupRepository;
        private readonly IUmbracoContextFactory _umbracoContextFactory;
        private readonly IBuildLogService _buildLogService;
        private readonly IBuildRepository _buildRepository;
        private readonly ISiteService _siteService;
        /// <summary>
        /// Backs every file operation in a build: it resolves build folder paths, checks and
        /// creates directories, copies and cleans paths, and reads and deletes the removal list
        /// file.
        /// </summary>
        private readonly IStore _store;
        /// <summary>
        /// It only receives named timing markers around the steps of BuildPage, PrepareBuildFolder
        /// and FatalError.
        /// </summary>
        private readonly IPerformanceLoggingService _performanceLoggingService;

        public BuildService(
             ILogger<BuildService> logger,
             BuilderCollection builderCollection,
             PostBuildActionCollection postBuildActionCollection,
             IUmbracoContextFactory umbracoContextFactory,
             ISiteRepository siteRepository,
             ISiteGroupRepository siteGroupRepository,
             IBuildLogService buildLogService,
             IBuildRepository buildRepository,
             ISiteService siteService,
             IStore store,
             IPerformanceLoggingService performanceLoggingService,
             IAuditLogService auditLogService
          )
        {
            _logger = logger;
            _builderCollection = builderCollection;
            _postBuildActionCollection = postBuildActionCollection;
            _siteRepository = siteRepository;
            _siteGroupRepository = siteGroupRepository;
            _umbracoContextFactory = umbracoContextFactory;
            _buildLogService = buildLogService;
            _buildRepository = buildRepository;
            _siteService = siteService;
            _store = store;
            _performanceLoggingService = performanceLoggingService;
            _auditLogService = auditLogService;
        }

        /// <summary>
        /// Build an entire site
        /// </summary>
        /// <param name="siteId"></param>
        /// <returns></returns>
        public BuildResponse BuildSite(int siteId)
        {
            // The using declaration keeps the context alive until the method returns, so the
            // content cache taken from it below stays usable through the whole recursive build.
            using var sr = _umbracoContextFactory.EnsureUmbracoContext();

            var buildResponse = new BuildResponse()
            {
                Result = true,
                Message = string.Empty
            };

            // Get all the specific data from database
            Site? site = _siteRepository.GetById(siteId);

            // Site and group lookups fail before any Build row exists, so these failures reach
            // only the application logger and the returned response.
            if (site == null)
            {
                _logger.LogError("Statigen: BuildSite: Could not find site by site id {SiteId}", siteId);
                // Did not find specified site
                buildResponse.Result = false;
                buildResponse.Message = $"Could not find site by site id {siteId}";

                return buildResponse;
            }

            SiteGroup? group = _siteGroupRepository.GetById(site.GroupId);

            if (group == null)
            {
                _logger.LogError("Statigen: BuildSite: Could not find site group by group id {GroupId}", site.GroupId);
                // Did not find specified site group
                buildResponse.Result = false;
                buildResponse.Message = $"Could not find site group by group id {site.GroupId}";

                return buildResponse;
            }

            // Save build to database
            var build = _buildRepository.Insert(new Build()
            {
                SiteId = siteId,
                BuildType = "full"
            });

            // The user id is passed as a fixed -100 here, the same value BuildPage uses as its
            // default.
            _auditLogService.Log(siteId, "Full Build", build.Id.ToString(), "Site '" + site.Name + "'", -100);

            _buildLogService.Important(build.Id, "Starting Build (Full Site)");

            // Check the cache
            var cache = sr.UmbracoContext.Content;

            // From here on every early exit sets the Build row's status to "error", so that row
            // records why the run stopped.
            if (cache == null)
            {
                _buildLogService.Error(build.Id, "Unable to initiate umbracoContext.Content");

                build.Status = "error";

                _buildRepository.Update(build.Id, build);

                buildResponse.Result = false;
                buildResponse.Message = "Unable to initiate umbracoContext.Content";

                return buildResponse;
            }

            // FirstOrDefault means that if two builders share an identifier, the first in the
            // collection wins; if none matches, the run stops below.
            IBuilder? builder = _builderCollection.FirstOrDefault(x => x.Identifier.ToString() == site.Builder);

            if (builder == null)
            {
                // Builder does not exist!
                _buildLogService.Error(build.Id, "Could not find the builder with identifier '" + site.Builder + "'");

                build.Status = "error";

                _buildRepository.Update(build.Id, build);

                buildResponse.Result = false;
                buildResponse.Message = "Could not find the builder with identifier '" + site.Builder + "'";

                return buildResponse;
            }

            // Work on the site build folders
            buildResponse = PrepareBuild(build, site);

            if (!buildResponse.Result)
            {
                // Could not prepare the folder for some reason
                _buildLogService.Error(build.Id, "Error during preparation for the build: " + buildResponse.Message);
                _buildLogService.SaveLogs(build.Id);

                return FatalError(site, build, buildResponse);
            }

            // Only the exact value "multi" selects the multi-root path; any other mode, including
            // an empty one, builds from the single ContentRootNode.
            if (site.Mode == "multi")
            {
                buildResponse = BuildSiteMulti(buildResponse, cache, site, build, builder);
            }
            else
            {
                buildResponse = BuildSiteSingle(buildResponse, cache, site, build, builder);
            }

            // FatalError was already applied inside the tree builders for page failures, so this
            // branch only logs and saves before returning.
            if (!buildResponse.Result)
            {
                // Could not build the page for some reason
                _buildLogService.Error(build.Id, buildResponse.Message ?? "");
                _buildLogService.SaveLogs(build.Id);

                return buildResponse;
            }

            _buildLogService.Important(build.Id, "Building assets");

            // Assets are built only after every page has succeeded, and an asset failure blocks
            // deployment like a page failure.
            BuildResponse assetResponse = builder.BuildAssets(build, site);

            if (assetResponse.Result)
            {
                _buildLogService.Important(build.Id, "Built assets");
            }
            else
            {
                _buildLogService.Error(build.Id, "Assets not built: " + assetResponse.Message);

                return FatalError(site, build, assetResponse);
            }

            _buildLogService.Important(build.Id, "-------------------- Static website built --------------------");

            // POST BUILD ACTIONS
            _buildLogService.Information(build.Id, "Checking for Post Build Actions");

            // Actions run in the order of the collection, not in the order of
            // site.PostBuildActions. Nothing here checks an action's outcome, so the build is
            // still marked a success afterwards.
            List<IPostBuildAction> postActions = _postBuildActionCollection.Where(x => site.PostBuildActions.Contains(x.Identifier.ToString()))?.ToList();

            if (postActions.Any())
            {
                foreach (IPostBuildAction action in postActions)
                {
                    _buildLogService.Important(build.Id, "PostBuildAction: '" + action.Name + "'");
                    action.Action(build.Id, site);
                }
            }
            else
            {
                // Built but no post build actions
                _buildLogService.Information(build.Id, "No post build actions selected.");
            }

            // Logs are saved before the status changes to "success".
            _buildLogService.SaveLogs(build.Id);

            // Finish
            build.Status = "success";

            _ = _buildRepository.Update(build.Id, build);

            // A successful full build is the only place in this class that lifts a deploy block
            // set by an earlier FatalError.
            site.DeployBlocked = false;
            site.DeployBlockedReason = string.Empty;

            _ = _siteRepository.Update(site.Id, site);

            return new BuildResponse { Result = true };
        }

        /// <summary>
        /// Builds the single-root tree starting at site.ContentRootNode. A missing root marks the
        /// build as an error but returns without FatalError, so the site's deploy flag is left as
        /// it was.
        /// </summary>
        private BuildResponse BuildSiteSingle(BuildResponse buildResponse, IPublishedContentCache cache, Site site, Build build, IBuilder builder)
        {

            // Build all the pages
            // Get the root node
            IPublishedContent? rootNode = cache.GetById(site.ContentRootNode);

            if (rootNode == null)
            {
                // Root node does not exist
                // This shouldnt be able to happen
                _buildLogService.Error(build.Id, "Root node for the site does not exist");

                build.Status = "error";

                _buildRepository.Update(build.Id, build);

                buildResponse.Result = false;
                buildResponse.Message = "Root node for the site does not exist";

                return buildResponse;
            }

            // Drill into pages
            buildResponse = BuildContentNodeTree(buildResponse, site, build, builder, rootNode);

            return buildResponse;
        }

        /// <summary>
        /// Gathers the content nodes of every MultiSiteItem into one list and builds a tree for
        /// each one in turn. Ids that the cache cannot resolve become nulls in that list and are
        /// skipped.
        /// </summary>
        private BuildResponse BuildSiteMulti(BuildResponse buildResponse, IPublishedContentCache cache, Site site, Build build, IBuilder builder)
        {
            // Get all the nodes
            List<MultiSiteItem> nodeSets = site.MultiSite;

            List<IPublishedContent> nodes = new();


            foreach (MultiSiteItem nodeSet in nodeSets)
            {
                nodes.AddRange(nodeSet.ContentNodes.Select(x => cache.GetById(x)).ToList());
            }

            // This is true both when every id resolved to null and when no ids were configured at
            // all. Either case is fatal before any page is built.
            if (!nodes.Any(x => x != null))
            {
                buildResponse.Result = false;
                buildResponse.Message = "Site nodes could not be found.";
                return FatalError(site, build, buildResponse);
            }

            foreach (IPublishedContent? node in nodes)
            {
                // Could have more than one root node for this site

                // Sanity Check
                if (node == null)
                {
                    continue;
                }

                // Drill into pages
                buildResponse = BuildContentNodeTree(buildResponse, site, build, builder, node);

                // The first failing tree ends the run. Its response already went through
                // FatalError inside BuildContentNodeTree, so it is returned unchanged.
                if (!buildResponse.Result)
                {
                    break;
                }
            }

            return buildResponse;
        }

        /// <summary>
        /// Builds pages depth first, each page before its children, and stops at the first failure.
        /// The incoming buildResponse is replaced by BuildPage's result, so it matters only for the
        /// depth-limit branch. sanity counts levels below the starting node, which is 0.
        /// </summary>
        private BuildResponse BuildContentNodeTree(BuildResponse buildResponse, Site site, Build build, IBuilder builder, IPublishedContent rootNode, int sanity = 0)
        {
            // Sanity check that depth is not greater than 200
            if (sanity > 200)
            {
                // The check fires on the first node whose depth is greater than 200. A node 201
                // levels below the root fails, and the message reports 201.
                buildResponse.Result = false;
                buildResponse.Message = $"Maximum Depth of {sanity} reached";
                _buildLogService.Error(build.Id, "Error during build process: " + buildResponse.Message, rootNode.Id);
                _buildLogService.SaveLogs(build.Id);
                return FatalError(site, build, buildResponse);
            }

            // Build page
            _buildLogService.Information(build.Id, "Building page '" + rootNode.Name + "'", rootNode.Id);

            // Logs are saved after every page, success or failure, so a long build persists its
            // progress page by page.
            buildResponse = builder.BuildPage(build, site, rootNode);

            if (buildResponse.Result)
            {
                _buildLogService.Important(build.Id, "Built page '" + rootNode.Name + "'", rootNode.Id);
                _buildLogService.SaveLogs(build.Id);
            }
            else
            {
                _buildLogService.Error(build.Id, "Error during build process: " + buildResponse.Message, rootNode.Id);
                _buildLogService.SaveLogs(build.Id);
                // Parent calls see the failed Result and break out of their loops without calling
                // FatalError again. The build is therefore marked and prefixed once.
                return FatalError(site, build, buildResponse);
            }

            // get any children of current node
            List<IPublishedContent>? children = rootNode.Children()?.ToList();

            // A null or empty child list simply ends this branch.
            if (children?.Any() ?? false)
            {
                foreach (IPublishedContent child in children)
                {
                    buildResponse = BuildContentNodeTree(buildResponse, site, build, builder, child, sanity + 1);

                    if (!buildResponse.Result)
                    {
                        break;
                    }
                }
            }

            return buildResponse;
        }

        /// <summary>
        /// Builds one page as an incremental build. oldSegments holds earlier URL segments of the
        /// page; when any are given, the page's descendants are rebuilt and the old folders are
        /// removed. userId is recorded in the audit log only.
        /// </summary>
        public BuildResponse BuildPage(int pageId, List<string>? oldSegments = null, int userId = -100)
        {
            _performanceLoggingService.Log<BuildService>("Build Page");
            using var sr = _umbracoContextFactory.EnsureUmbracoContext();

            var buildResponse = new BuildResponse()
            {
                Result = true,
                Message = string.Empty
            };

            // Get all the specific data from database
            Site? site = _siteService.GetSiteByNode(pageId);

            if (site == null)
            {
                _logger.LogError("Statigen: BuildPage: Could not find site by node {PageId}", pageId);
                // Did not find specified site
                buildResponse.Result = false;
                buildResponse.Message = $"Could not find site by node {pageId}";

                return buildResponse;
            }

            // Save build to database
            var build = _buildRepository.Insert(new Build()
            {
                SiteId = site.Id,
                BuildType = "incremental"
            });
            // Unlike the site build, the user id is supplied by the caller, and the audit detail
            // names the page id.
            _auditLogService.Log(site.Id, "Incremental Build", build.Id.ToString(), $"Site '{site.Name}' (Page: '{pageId}')", userId);

            // Check the cache
            var cache = sr.UmbracoContext.Content;

            if (cache == null)
            {
                _buildLogService.Error(build.Id, "Unable to initiate umbracoContext.Content");

                build.Status = "error";

                _buildRepository.Update(build.Id, build);

                buildResponse.Result = false;
                buildResponse.Message = "Unable to initiate umbracoContext.Content";

                return buildResponse;
            }

            // get published page
            _performanceLoggingService.Log<BuildService>("Getting Node from Cache");
            // The page must be in the published cache; a page that has not been published stops
            // the build here, before any folder work.
            IPublishedContent? page = cache.GetById(pageId);

            if (page is null)
            {
                _buildLogService.Error(build.Id, $"The page to be built cannot be found '{pageId}'");

                build.Status = "error";

                _buildRepository.Update(build.Id, build);

                buildResponse.Result = false;
                buildResponse.Message = $"The page to be built cannot be found '{pageId}'";

                return buildResponse;
            }

            _performanceLoggingService.Log<BuildService>("Getting Builder");
            IBuilder? builder = _builderCollection.FirstOrDefault(x => x.Identifier.ToString() == site.Builder);

            if (builder == null)
            {
                // Builder does not exist!
                _buildLogService.Error(build.Id, "Could not find the builder with identifier '" + site.Builder + "'");

                build.Status = "error";

                _buildRepository.Update(build.Id, build);

                buildResponse.Result = false;
                buildResponse.Message = "Could not find the builder with identifier '" + site.Builder + "'";

                return buildResponse;
            }

            // Work on the site build folders
            buildResponse = PrepareBuild(build, site);

            if (!buildResponse.Result)
            {
                // Could not prepare the folder for some reason
                _buildLogService.Error(build.Id, "Error during preparation for the build: " + buildResponse.Message, page.Id);
                _buildLogService.SaveLogs(build.Id);

                return FatalError(site, build, buildResponse);
            }

            // build the page
            buildResponse = builder.BuildPage(build, site, page);

            // check for any old segments that we need to clean
            if (oldSegments != null && oldSegments.Count > 0)
            {
                // A renamed segment also appears in every descendant URL, so descendants are
                // rebuilt only when old segments are given. The Result check before each call
                // stops further builds after a failure and keeps the failing response.
                List<IPublishedContent>? descendants = page.Descendants()?.ToList();

                if (descendants is not null)
                {
                    if (descendants.Count > 0)
                    {
                        foreach (IPublishedContent descendant in descendants)
                        {
                            if (!buildResponse.Result)
                            {
                                break;
                            }

                            buildResponse = builder.BuildPage(build, site, descendant);
                        }
                    }
                }

                // Each old segment yields one folder to remove, and it is removed whether or not
                // the rebuild above succeeded.
                foreach (var oldSegment in oldSegments)
                {
                    var oldUrl = page.Url(mode: UrlMode.Relative).TrimStart('/');
                    if (page.UrlSegment != null)
                    {
                        // The current segment is found from the end of the relative URL and
                        // replaced by the old one. With "/en/news/summer/", segment "summer" and
                        // old segment "holiday", "en/news/summer/" gives index 8 and becomes
                        // "en/news/holiday/". LastIndexOf picks the page's own segment when a
                        // parent segment has the same text.
                        var index = oldUrl.LastIndexOf(page.UrlSegment);
                        // A segment that does not appear in the URL leaves no old folder to
                        // remove, so nothing is passed to the builder for it.
                        if (index < 0)
                        {
                            // the segment is not part of the url (a hidden top level node, a domain's root): no old folder
                            continue;
                        }

                        // With no UrlSegment the unchanged current URL is passed to RemovePage.
                        oldUrl = oldUrl.Remove(index, page.UrlSegment.Length).Insert(index, oldSegment);
                    }

                    builder.RemovePage(build, site, oldUrl);
                }
            }

            // This result is the last one assigned: the page build, or a descendant build when old
            // segments were given.
            if (buildResponse.Result)
            {
                _buildLogService.Important(build.Id, "Built page '" + page.Name + "'", page.Id);

            }
            else
            {
                _buildLogService.Error(build.Id, "Error during build process: " + buildResponse.Message, page.Id);
                _buildLogService.SaveLogs(build.Id);
                return FatalError(site, build, buildResponse);
            }

            // POST BUILD ACTIONS
            _performanceLoggingService.Log<BuildService>("Getting Build Actions");
            List<IPostBuildAction> postActions = _postBuildActionCollection.Where(x => site.PostBuildActions.Contains(x.Identifier.ToString()))?.ToList();

            // This mirrors the site build, but in this method the empty case is logged as
            // Important rather than Information.
            if (postActions.Any())
            {
                foreach (IPostBuildAction action in postActions)
                {
                    _buildLogService.Important(build.Id, "PostBuildAction: '" + action.Name + "'");
                    _performanceLoggingService.Log<BuildService>("Run Build Action: '" + action.Name + "'");
                    action.Action(build.Id, site);
                }
            }
            else
            {
                // Built but no post build actions
                _buildLogService.Important(build.Id, "No post build actions selected.");
            }

            // Finish
            _performanceLoggingService.Log<BuildService>("Finished Build Action Run");
            build.Status = "success";

            _ = _buildRepository.Update(build.Id, build);

            // Logs are saved after the status is set to "success" here, the reverse of the order
            // in BuildSite.
            _buildLogService.SaveLogs(build.Id);

            _performanceLoggingService.Log<BuildService>("Finished Building Page");

            return new BuildResponse { Result = true };
        }

        /// <summary>
        /// Removes the published output of one page as a build of type "removal". It follows the
        /// same lookup, preparation and post-action steps as BuildPage but calls the builder's
        /// RemovePage. This method writes no audit entry.
        /// </summary>
        public BuildResponse RemovePage(int pageId)
        {
            using var sr = _umbracoContextFactory.EnsureUmbracoContext();

            var buildResponse = new BuildResponse()
            {
                Result = true,
                Message = string.Empty
            };

            // Get all the specific data from database
            Site? site = _siteService.GetSiteByNode(pageId);

            if (site == null)
            {
                _logger.LogError("Statigen: RemovePage: Could not find site by node {PageId}", pageId);
                // Did not find specified site
                buildResponse.Result = false;
                buildResponse.Message = $"Could not find site by node {pageId}";

                return buildResponse;
            }

            // Save build to database
            var build = _buildRepository.Insert(new Build()
            {
                SiteId = site.Id,
                BuildType = "removal"
            });

            // Check the cache
            var cache = sr.UmbracoContext.Content;

            if (cache == null)
            {
                _buildLogService.Error(build.Id, "Unable to initiate umbracoContext.Content");

                build.Status = "error";

                _buildRepository.Update(build.Id, build);

                buildResponse.Result = false;
                buildResponse.Message = "Unable to initiate umbracoContext.Content";

                return buildResponse;
            }

            // get published page

            IPublishedContent? page = cache.GetById(pageId);

            // The page must still resolve in the published cache, because the builder receives the
            // content item and not a URL.
            if (page is null)
            {
                _buildLogService.Error(build.Id, $"The page to be unpublished cannot be found '{pageId}'");

                build.Status = "error";

                _buildRepository.Update(build.Id, build);

                buildResponse.Result = false;
                buildResponse.Message = $"The page to be removed cannot be found '{pageId}'";

                return buildResponse;
            }

            IBuilder? builder = _builderCollection.FirstOrDefault(x => x.Identifier.ToString() == site.Builder);

            if (builder == null)
            {
                // Builder does not exist!
                _buildLogService.Error(build.Id, "Could not find the builder with identifier '" + site.Builder + "'");

                build.Status = "error";

                _buildRepository.Update(build.Id, build);

                buildResponse.Result = false;
                buildResponse.Message = "Could not find the builder with identifier '" + site.Builder + "'";

                return buildResponse;
            }

            // Work on the site build folders
            buildResponse = PrepareBuild(build, site);

            if (!buildResponse.Result)
            {
                // Could not prepare the folder for some reason
                _buildLogService.Error(build.Id, "Error during preparation for the build: " + buildResponse.Message, page.Id);
                _buildLogService.SaveLogs(build.Id);

                return FatalError(site, build, buildResponse);
            }

            // build the page
            buildResponse = builder.RemovePage(build, site, page);

            // The success message is logged at Information level, where page builds use Important.
            if (buildResponse.Result)
            {
                _buildLogService.Information(build.Id, "Build removed '" + page.Name + "'", page.Id);
            }
            else
            {
                _buildLogService.Error(build.Id, "Error during page removal process: " + buildResponse.Message, page.Id);
                _buildLogService.SaveLogs(build.Id);

                return FatalError(site, build, buildResponse);
            }

            // POST BUILD ACTIONS
            List<IPostBuildAction> postActions = _postBuildActionCollection.Where(x => site.PostBuildActions.Contains(x.Identifier.ToString()))?.ToList();

            if (postActions.Any())
            {
                foreach (IPostBuildAction action in postActions)
                {
                    _buildLogService.Information(build.Id, "PostBuildAction: '" + action.Name + "'");
                    action.Action(build.Id, site);
                }
            }
            else
            {
                // Built but no post build actions
                _buildLogService.Information(build.Id, "No post build actions selected.");
            }

            // Finish
            build.Status = "success";

            _ = _buildRepository.Update(build.Id, build);

            _buildLogService.SaveLogs(build.Id);

            return new BuildResponse { Result = true, Message = string.Empty };
        }

        /// <summary>
        /// Marks the build as an error and blocks deployment, storing the unprefixed message as the
        /// block reason before the message is prefixed. A message "X" becomes the reason "X" and
        /// the returned message "Fatal Error During Build: X". Result is forced to false even if
        /// the caller had not set it.
        /// </summary>
        private BuildResponse FatalError(Site site, Build build, BuildResponse buildResponse)
        {
            _performanceLoggingService.Log<BuildService>("Starting Fatal Error");
            // Cancel the build
            build.Status = "error";
            _ = _buildRepository.Update(build.Id, build);

            // Cancel deploy
            site.DeployBlocked = true;
            site.DeployBlockedReason = buildResponse.Message;
            _ = _siteRepository.Update(site.Id, site);

            buildResponse.Result = false;
            buildResponse.Message = "Fatal Error During Build: " + buildResponse.Message;

            _performanceLoggingService.Log<BuildService>("Finished Fatal Error");
            return buildResponse;
        }

        /// <summary>
        /// Wraps PrepareBuildFolder's boolean in a response with a fixed message, so callers can
        /// treat preparation like any other build step.
        /// </summary>
        private BuildResponse PrepareBuild(Build build, Site site)
        {
            var buildResponse = new BuildResponse()
            {
                Result = PrepareBuildFolder(build, site)
            };
            if (!buildResponse.Result)
            {
                buildResponse.Message = "The build folder could not be prepared";
            }
            return buildResponse;
        }

        /// <summary>
        /// Fills this build's folder from every build the repository returns for the site since its
        /// last full build. Each earlier folder is copied in the order the repository returns them,
        /// after its removal list is applied. It returns false only when this build's own path
        /// cannot be resolved; problems with earlier builds are logged and skipped.
        /// </summary>
        private bool PrepareBuildFolder(Build build, Site site)
        {
            _performanceLoggingService.Log<BuildService>("PreparingBuildFolder - Start");
            // Merges all the builds from last full build to now into a single path that represents the most up to date
            // version of the website.

            // Get Build Paths
            List<Build> allBuilds = _buildRepository.GetSiteBuildsSinceLastFull(site.Id);

            // Get Build Final Directory
            var buildDestination = _store.GetBuildPath(build);

            _performanceLoggingService.Log<BuildService>("PreparingBuildFolder");

            // Sanity
            if (buildDestination == null)
            {
                // Without a destination nothing can be merged, and the caller turns this false
                // into a fatal build error.
                _logger.LogError("Build: {buildId} - Site: {siteId} - Destination was NULL", build.Id, site.Id);
                return false;
            }
            else
            {
                // Check build directory exists, if not create it
                if (!_store.DirectoryExists(buildDestination))
                {
                    // The destination is created even when no earlier builds exist, so the builder
                    // always has a folder to write into.
                    _ = _store.DirectoryCreate(buildDestination);
                }
            }

            foreach (Build buildItem in allBuilds)
            {
                _performanceLoggingService.Log<BuildService>($"PreparingBuildFolder - Process Build {buildItem.Id}");
                // The current build is skipped because its own folder is the merge target.
                if (build.Id == buildItem.Id)
                {
                    _performanceLoggingService.Log<BuildService>($"PreparingBuildFolder - Finished Process Build {buildItem.Id} - Same");
                    // Currently Processing, ignore
                    continue;
                }

                var buildSourcePath = _store.GetBuildPath(buildItem);

                if (buildSourcePath == null)
                {
                    _logger.LogError("Build: {buildId} - Site: {siteId} - Source directory could not be generated.", build.Id, site.Id);

                    _performanceLoggingService.Log<BuildService>($"PreparingBuildFolder - Finished Process Build {buildItem.Id} - Error");
                    continue;
                }

                // When a source folder is missing it is checked once more and skipped. That
                // build's pages and removals are then absent from the merged result.
                if (!_store.DirectoryExists(buildSourcePath))
                {
                    _performanceLoggingService.Log<BuildService>($"PreparingBuildFolder - Restoring from Archive {buildItem.Id}");

                    _performanceLoggingService.Log<BuildService>($"PreparingBuildFolder - Finished Restoring from Archive {buildItem.Id}");

                    // Sanity
                    if (!_store.DirectoryExists(buildSourcePath))
                    {
                        _logger.LogError("Build: {buildId} - Site: {siteId} - Source was NULL", build.Id, site.Id);
                        continue;
                    }
                }

                // Removal paths are cleaned in the destination before this source folder is
                // copied.
                _performanceLoggingService.Log<BuildService>($"PreparingBuildFolder - Ready to process removals {buildItem.Id}");
                // Check for any removal build files in source folder
                if (_store.FileExists(buildSourcePath + "/__removal.txt"))
                {
                    // Get removal txt lines
                    var fileLines = _store.FileGetString(buildSourcePath + "/__removal.txt");

                    // The list is split on newlines, with entries trimmed and empty ones dropped.
                    // "blog/a\r\n\r\nnews\n" gives "blog/a" and "news". A missing file body is
                    // read as empty.
                    foreach (var fileLine in (fileLines ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        // Turn into folder path
                        var folder = _store.GetBuildPath(build, fileLine);

                        // Each removal path is resolved against the current build, not the source
                        // build, so it deletes content that earlier copies placed in the
                        // destination.
                        if (folder != null)
                        {
                            _store.CleanPath(folder);
                        }
                    }
                }

                // Copying the source folder also brings along its __removal.txt, if it has one.
                _store.CopyPath(buildSourcePath, buildDestination);

                // Only a removal build keeps a copied __removal.txt in its folder. That file is
                // what the check above reads when a later build merges this folder.
                if (build.BuildType != "removal")
                {
                    // Remove any removal txt file if build type is not removal
                    _ = _store.RemoveFile(buildDestination + "/__removal.txt");
                }

                _performanceLoggingService.Log<BuildService>($"PreparingBuildFolder - Finished Process Build {buildItem.Id}");
            }
            _performanceLoggingService.Log<BuildService>("PreparingBuildFolder - Finish");
            return true;
        }

        /// <summary>
        /// Marks as errors the builds that are still "processing" one hour or more after creation,
        /// and writes a timeout entry to each one's log. The cutoff comes from UtcNow, so a build
        /// created at 10:00 and checked at 11:05 has a cutoff of 10:05 and is marked. It always
        /// returns true.
        /// </summary>
        public bool ClearPendingStatus()
        {
            // Every build row is loaded and then filtered in memory; Where never yields null, so
            // the list is always created, possibly empty.
            List<Build>? standingBuilds = _buildRepository.GetAll().Where(x => x.Status == "processing" && x.Created <= DateTime.UtcNow.AddHours(-1))?.ToList();

            if (standingBuilds is not null)
            {
                foreach (Build build in standingBuilds)
                {
                    build.Status = "error";
                    _ = _buildRepository.Update(build.Id, build);
                    _buildLogService.Error(build.Id, "Timeout occured. Scheduled cleanup marking this as incomplete");
                    _buildLogService.SaveLogs(build.Id);
                }
            }
            return true;
        }
    }
}
