/*
 * Creates the statigenContentRelationship table, which pairs a nodeId with a relatedId, when the
 * table does not already exist.
 */
using NPoco;
using Umbraco.Cms.Infrastructure.Migrations;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;
using Microsoft.Extensions.Logging;
using static StatiGen.Core.Migrations.CreateDeployTable;

namespace StatiGen.Core.Migrations
{
    public class CreateContentRelationshipTable : AsyncMigrationBase
    {
        public CreateContentRelationshipTable(IMigrationContext context)
            : base(context)
        { }

        protected override Task MigrateAsync()
        {
            Logger.LogDebug("Running migration {MigrationStep}","CreateContentRelationshipTable");

            if (!TableExists("statigenContentRelationship"))
            {
                Create.Table<StatigenContentRelationshipSchema>().Do();
            }
            else
            {
                Logger.LogDebug("The database table {DbTable} already exists, skipping", "statigenContentRelationship");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// No primary key or unique constraint is declared, so the schema itself lets the same
        /// nodeId and relatedId pair appear more than once.
        /// </summary>
        [TableName("statigenContentRelationship")]
        [ExplicitColumns]
        public class StatigenContentRelationshipSchema
        {
            /// <summary>
            /// Each column has its own non-clustered index, so lookups by either side of a pair can
            /// use an index.
            /// </summary>
            [Column("nodeId")]
            [Index(IndexTypes.NonClustered)]
            public int NodeId { get; set; }
            [Column("relatedId")]
            [Index(IndexTypes.NonClustered)]
            public int RelatedId { get; set; }
        }
    }
}
