/*
 * Creates the statigenBuild table, with an auto-increment id, an indexed siteId, a created
 * timestamp and a status string, and skips creation when the table already exists.
 */
using System.Reflection.PortableExecutable;
using Microsoft.Extensions.Logging;
using NPoco;
using Umbraco.Cms.Infrastructure.Migrations;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;

namespace StatiGen.Core.Migrations
{
    public class CreateBuildTable : AsyncMigrationBase
    {

        public CreateBuildTable(IMigrationContext context)
            : base(context)
        { }

        protected override Task MigrateAsync()
        {
            Logger.LogDebug("Running migration {MigrationStep}","CreateBuildTable");

            if (!TableExists("statigenBuild"))
            {
                Create.Table<StatigenBuildSchema>().Do();
            } else {
                Logger.LogDebug("The database table {DbTable} already exists, skipping", "statigenBuild");
            }

            return Task.CompletedTask;
        }


        [TableName("statigenBuild")]
        [PrimaryKey("id", AutoIncrement = true)]
        [ExplicitColumns]
        public class StatigenBuildSchema
        {
            /// <summary>
            /// IdentitySeed = 1 makes the first generated id 1, and the class-level PrimaryKey
            /// attribute points NPoco at the same column for reads and inserts.
            /// </summary>
            [Column("id")]
            [PrimaryKeyColumn(AutoIncrement = true, IdentitySeed = 1)]
            public int Id { get; set; }

            [Column("siteId")]
            [Index(IndexTypes.NonClustered)]
            [NullSetting(NullSetting = NullSettings.Null)]
            public int SiteId { get; set; }

            [Column("created")]
            public System.DateTime Created { get; set; } = System.DateTime.UtcNow;

            /// <summary>
            /// New instances start with status "processing". This initializer applies to objects
            /// only, because the attributes declare no database default for the column.
            /// </summary>
            [Column("status")]
            public string Status { get; set; } = "processing";
        }
    }
}
