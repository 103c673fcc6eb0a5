/*
 * Creates the statigenPendingChange table, whose rows link a siteId and a nodeId with an optional
 * action string, unless the table already exists.
 */
using NPoco;
using Umbraco.Cms.Infrastructure.Migrations;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;
using Microsoft.Extensions.Logging;

namespace StatiGen.Core.Migrations
{
    public class CreatePendingChangeTable : AsyncMigrationBase
    {
        public CreatePendingChangeTable(IMigrationContext context)
            : base(context)
        { }

        protected override Task MigrateAsync()
        {
            Logger.LogDebug("Running migration {MigrationStep}","CreatePendingChangeTable");

            if (!TableExists("statigenPendingChange"))
            {
                Create.Table<StatigenPendingChangeSchema>().Do();
            }
            else
            {
                Logger.LogDebug("The database table {DbTable} already exists, skipping", "statigenPendingChange");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Only id is a key, so nothing in the schema prevents several rows for the same site and
        /// node.
        /// </summary>
        [TableName("statigenPendingChange")]
        [PrimaryKey("id", AutoIncrement = true)]
        [ExplicitColumns]
        public class StatigenPendingChangeSchema
        {
            [Column("id")]
            [PrimaryKeyColumn(AutoIncrement = true, IdentitySeed = 1)]
            public int Id { get; set; }

            /// <summary>
            /// siteId and nodeId each get their own non-clustered index. Unlike action, neither has
            /// a null setting attribute.
            /// </summary>
            [Column("siteId")]
            [Index(IndexTypes.NonClustered)]
            public int SiteId { get; set; }

            [Column("nodeId")]
            [Index(IndexTypes.NonClustered)]
            public int NodeId { get; set; }

            /// <summary>
            /// Action is the only column here marked nullable, and it has no initializer, so a new
            /// instance holds null until it is set.
            /// </summary>
            [Column("action")]
            [NullSetting(NullSetting = NullSettings.Null)]
            public string? Action { get; set; }
        }
    }
}
