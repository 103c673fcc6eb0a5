/*
 * Keeps one pending-change row per site and node, holding the last action taken on that node;
 * DeployService clears these rows after a successful deploy. Created, Updated, Deleted and
 * Unpublished all go through SaveChange, which overwrites the action on an existing row instead of
 * adding another row. Clear deletes every row for a site. GetChanges turns the rows into display
 * records, with page names and relative URLs looked up in the published content cache.
 */
using StatiGen.Core.Models;
using StatiGen.Core.Models.Data;
using StatiGen.Core.Repositories;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.Web;
using Umbraco.Extensions;

namespace StatiGen.Core.Services;

public class PendingChangeService : IPendingChangeService
{
    private readonly IPendingChangeRepository _pendingChangeRepository;
    private readonly IUmbracoContextFactory _umbracoContextFactory;

    public PendingChangeService(IPendingChangeRepository pendingChangeRepository,
        IUmbracoContextFactory umbracoContextFactory)
    {
        _pendingChangeRepository = pendingChangeRepository;
        _umbracoContextFactory = umbracoContextFactory;
    }

    /// <summary>
    /// Returns null when the content cache is unavailable, and an empty list when the site has no
    /// rows.
    /// </summary>
    public IEnumerable<PendingChangeProcessed>? GetChanges(int siteId)
    {
        using var umbracoContextReference = _umbracoContextFactory.EnsureUmbracoContext();

        var content = umbracoContextReference.UmbracoContext.Content;
        if (content == null)
        {
            return null;
        }

        var processedList = new List<PendingChangeProcessed>();

        var results = _pendingChangeRepository.GetBySite(siteId).ToList();
        if (results.Any())
        {
            foreach (var change in results)
            {
                var isDelete = change.Action == "delete";
                var isUnknown = change.Action == "unknown";
                var isUnpublished = change.Action == "unpublished";

                // These actions are not looked up in the cache and get "N/A" for name and URL.
                // Every other action, including "created" and "update", is looked up.
                if (isDelete || isUnknown || isUnpublished)
                {
                    processedList.Add(new PendingChangeProcessed
                    {
                        PageName = "N/A",
                        PageUrl = "N/A",
                        SiteId = change.SiteId,
                        NodeId = change.NodeId,
                        Action = change.Action
                    });
                }
                else
                {
                    var node = content.GetById(change.NodeId);
                    // A node missing from the published cache is still listed, with placeholder
                    // name and URL text.
                    if (node == null)
                    {
                        processedList.Add(new PendingChangeProcessed
                        {
                            PageName = "Could not get Page Name",
                            PageUrl = "Could not get Page Url",
                            SiteId = change.SiteId,
                            NodeId = change.NodeId,
                            Action = change.Action
                        });
                    }
                    else
                    {
                        processedList.Add(new PendingChangeProcessed
                        {
                            PageName = node.Name != null ? node.Name : "Name was not set",
                            PageUrl = node.Url(mode: UrlMode.Relative),
                            SiteId = change.SiteId,
                            NodeId = change.NodeId,
                            Action = change.Action
                        });
                    }
                }
            }
        }

        return processedList;
    }

    public bool Created(int siteId, int nodeId)
    {
        return SaveChange(siteId, nodeId, "created");
    }

    public bool Updated(int siteId, int nodeId)
    {
        return SaveChange(siteId, nodeId, "update");
    }

    public bool Deleted(int siteId, int nodeId)
    {
        return SaveChange(siteId, nodeId, "delete");
    }

    public bool Unpublished(int siteId, int nodeId)
    {
        return SaveChange(siteId, nodeId, "unpublished");
    }

    /// <summary>
    /// Gathers every row id for the site and deletes them in one call. Always returns true.
    /// </summary>
    public bool Clear(int siteId)
    {
        var pendingChanges = _pendingChangeRepository.GetBySite(siteId).ToList();
        if (pendingChanges.Any())
        {
            // Delete all pending changes
            var ids = pendingChanges.Select(x => x.Id).ToArray();

            _pendingChangeRepository.Delete(ids);
        }

        return true;
    }

    /// <summary>
    /// Last write wins: Created followed by Deleted for the same node leaves a single row whose
    /// action is "delete". Always returns true.
    /// </summary>
    private bool SaveChange(int siteId, int nodeId, string action)
    {
        // Check for a pending change record and update,otherwise create a new record
        var change = _pendingChangeRepository.GetByNode(siteId, nodeId);

        if (change != null)
        {
            change.Action = action;
            _pendingChangeRepository.Update(change.Id, change);
        }
        else
        {
            _pendingChangeRepository.Insert(new PendingChange
            {
                SiteId = siteId,
                NodeId = nodeId,
                Action = action
            });
        }

        return true;
    }
}
