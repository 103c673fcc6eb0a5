/*
 * Records created, updated, deleted or unpublished node events per site, lists them as processed
 * changes, and clears a site's changes.
 */
using StatiGen.Core.Models.Data;

namespace StatiGen.Core.Services;

public interface IPendingChangeService
{
    IEnumerable<PendingChangeProcessed> GetChanges(int siteId);
    bool Created(int siteId, int nodeId);
    bool Updated(int siteId, int nodeId);
    bool Deleted(int siteId, int nodeId);
    bool Unpublished(int siteId, int nodeId);
    bool Clear(int siteId);
}
