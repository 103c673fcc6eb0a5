/*
 * Creates the statigenDeployLog table when it is missing. Its rows hold an auto-increment id, a
 * deployId, an optional documentId, a created timestamp, a level and a message.
 */
using System.Reflection.PortableExecutable;
using Microsoft.Extensions.Logging;
using NPoco;
using Umbraco.Cms.Infrastructure.Migrations;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;

namespace StatiGen.Core.Migrations
{
    public class CreateDeployLogTable : AsyncMigrationBase
    {

        public CreateDeployLogTable(IMigrationContext context)
            : base(context)
        { }

        protected override Task MigrateAsync()
        {
            Logger.LogDebug("Running migration {MigrationStep}","CreateDeployLogTable");

            // An existing table is only logged and left alone, so later changes to the schema
            // class do not reach databases where this step already ran; a separate column-add step
            // is needed for that.
            if (!TableExists("statigenDeployLog"))
            {
                Create.Table<StatigenDeployLogSchema>().Do();
            } else {
                Logger.LogDebug("The database table {DbTable} already exists, skipping", "statigenDeployLog");
            }

            return Task.CompletedTask;
        }


        [TableName("statigenDeployLog")]
        [PrimaryKey("id", AutoIncrement = true)]
        [ExplicitColumns]
        public class StatigenDeployLogSchema
        {
            [Column("id")]
            [PrimaryKeyColumn(AutoIncrement = true, IdentitySeed = 1)]
            public int Id { get; set; }

            /// <summary>
            /// deployId gets a non-clustered index, so entries for one deployment can be found
            /// without a full scan.
            /// </summary>
            [Column("deployId")]
            [Index(IndexTypes.NonClustered)]
            public int DeployId { get; set; }

            [Column("documentId")]
            [NullSetting(NullSetting = NullSettings.Null)]
            public int DocumentId { get; set; }

            [Column("created")]
            public System.DateTime Created { get; set; } = System.DateTime.UtcNow;

            [Column("level")]
            public string Level { get; set; } = string.Empty;

            [Column("message")]
            public string Message { get; set; } = string.Empty;

        }
    }
}
