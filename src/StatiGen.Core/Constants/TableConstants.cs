/*
 * Names the database tables and the fixed strings stored in some of their columns, with one nested
 * struct per table holding its Name and a LockId. Status, type, action and mode values are stored
 * as lowercase text, so code that compares them must use these exact constants rather than its own
 * literals.
 */
namespace StatiGen.Core.Constants;

public static class TableConstants
{
    /// <summary>
    /// The eleven LockId values are all distinct and run from 100901 to 100911 with no gaps, so a
    /// new table needs a number outside this range to avoid sharing one.
    /// </summary>
    public struct AuditLogTable
    {
        public const int LockId = 100911;
        public const string Name = "statigenAuditLog";
    }

    public struct BuildLogTable
    {
        public const int LockId = 100904;
        public const string Name = "statigenBuildLog";
    }

    public struct BuildTable
    {
        public const int LockId = 100903;
        public const string Name = "statigenBuild";
        /// <summary>
        /// Build and deploy rows use the same three status strings, so a status read from either
        /// table compares against the same text.
        /// </summary>
        public const string StatusProcessing = "processing";
        public const string StatusError = "error";
        public const string StatusSuccess = "success";
        public const string TypeUnknown = "unknown";
        public const string TypeIncremental = "incremental";
        public const string TypeRemoval = "removal";
        public const string TypeFull = "full";
    }

    public struct ContentRelationshipTable
    {
        public const int LockId = 100908;
        public const string Name = "statigenContentRelationship";
        /// <summary>
        /// These are column names rather than values: each relationship row pairs a nodeId with a
        /// relatedId.
        /// </summary>
        public const string PrimaryKey = "nodeId";
        public const string ForeignKey = "relatedId";
    }

    public struct DeployLogTable
    {
        public const int LockId = 100906;
        public const string Name = "statigenDeployLog";
    }

    public struct DeployTable
    {
        public const int LockId = 100905;
        public const string Name = "statigenDeploy";
        public const string StatusProcessing = "processing";
        public const string StatusError = "error";
        public const string StatusSuccess = "success";
    }

    public struct DeployedFileTable
    {
        public const int LockId = 100907;
        public const string Name = "statigenDeployedFile";
    }

    public struct PendingChangeTable
    {
        public const int LockId = 100909;
        public const string Name = "statigenPendingChange";
        public const string ActionUnknown = "unknown";
        public const string ActionCreated = "created";
        public const string ActionDelete = "delete";
        public const string ActionUpdate = "update";
        public const string ActionUnpublished = "unpublished";
    }

    public struct PermissionsTable
    {
        public const int LockId = 100910;
        public const string Name = "statigenPermissions";
    }

    public struct SiteGroupTable
    {
        public const int LockId = 100902;
        public const string Name = "statigenSiteGroup";
    }

    public struct SiteTable
    {
        public const int LockId = 100901;
        public const string Name = "statigenSite";
        public const string ModeSingle = "single";
        public const string ModeMultiSite = "multi";
    }
}
