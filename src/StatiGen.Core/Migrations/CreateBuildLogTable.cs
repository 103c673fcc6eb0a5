/*
 * Creates the statigenBuildLog table when it is missing and only logs when it exists. Its rows
 * hold an auto-increment id, a buildId, an optional documentId, a created timestamp, a level and a
 * message.
 */
using System.Reflection.PortableExecutable;
using Microsoft.Extensions.Logging;
using NPoco;
using Umbraco.Cms.Infrastructure.Migrations;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;

namespace StatiGen.Core.Migrations
{
    public class CreateBuildLogTable : AsyncMigrationBase
    {

        public CreateBuildLogTable(IMigrationContext context)
            : base(context)
        { }

        protected override Task MigrateAsync()
        {
            Logger.LogDebug("Running migration {MigrationStep}","CreateBuildLogTable");

            if (!TableExists("statigenBuildLog"))
            {
                Create.Table<StatigenBuildLogSchema>().Do();
            }
            else
            {
                Logger.LogDebug("The database table {DbTable} already exists, skipping", "statigenBuildLog");
            }

            return Task.CompletedTask;
        }


        [TableName("statigenBuildLog")]
        [PrimaryKey("id", AutoIncrement = true)]
        [ExplicitColumns]
        public class StatigenBuildLogSchema
        {
            [Column("id")]
            [PrimaryKeyColumn(AutoIncrement = true, IdentitySeed = 1)]
            public int Id { get; set; }

            /// <summary>
            /// buildId gets a non-clustered index, so fetching all entries of one build does not
            /// need to scan the whole table.
            /// </summary>
            [Column("buildId")]
            [Index(IndexTypes.NonClustered)]
            public int BuildId { get; set; }

            [Column("documentId")]
            [NullSetting(NullSetting = NullSettings.Null)]
            public int DocumentId { get; set; }

            [Column("created")]
            public System.DateTime Created { get; set; } = System.DateTime.UtcNow;

            /// <summary>
            /// Level and Message start as empty strings on new instances, so they are not null
            /// unless set to null.
            /// </summary>
            [Column("level")]
            public string Level { get; set; } = string.Empty;

            [Column("message")]
            public string Message { get; set; } = string.Empty;

        }
    }
}
