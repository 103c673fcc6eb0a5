/*
 * Creates the statigenDeploy table with an auto-increment id, an indexed siteId, a created
 * timestamp and a status, unless the table is already there.
 */
using System.Reflection.PortableExecutable;
using Microsoft.Extensions.Logging;
using NPoco;
using Umbraco.Cms.Infrastructure.Migrations;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;

namespace StatiGen.Core.Migrations
{
    /// <summary>
    /// The buildId column is not in this schema. DeployTableAddBuildId adds it, and that step acts
    /// only when this table exists.
    /// </summary>
    public class CreateDeployTable : AsyncMigrationBase
    {

        public CreateDeployTable(IMigrationContext context)
            : base(context)
        { }

        protected override Task MigrateAsync()
        {
            Logger.LogDebug("Running migration {MigrationStep}","CreateDeployTable");

            if (!TableExists("statigenDeploy"))
            {
                Create.Table<StatigenDeploySchema>().Do();
            } else {
                Logger.LogDebug("The database table {DbTable} already exists, skipping", "statigenDeploy");
            }

            return Task.CompletedTask;
        }


        [TableName("statigenDeploy")]
        [PrimaryKey("id", AutoIncrement = true)]
        [ExplicitColumns]
        public class StatigenDeploySchema
        {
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
            /// New instances start as "processing"; the attributes declare no database default for
            /// this column.
            /// </summary>
            [Column("status")]
            public string Status { get; set; } = "processing";
        }
    }
}
