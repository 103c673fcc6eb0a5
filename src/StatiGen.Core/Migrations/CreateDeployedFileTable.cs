using NPoco;
using Umbraco.Cms.Infrastructure.Migrations;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;
using static StatiGen.Core.Migrations.CreateSiteTable;
using NPoco.FluentMappings;
using Microsoft.Extensions.Logging;

namespace StatiGen.Core.Migrations
{
    /// <summary>
    /// Creates the deployed file table; an existing table is left untouched.
    /// </summary>
    public class CreateDeployedFileTable : AsyncMigrationBase
    {
        public CreateDeployedFileTable(IMigrationContext context)
            : base(context)
        { }

        protected override Task MigrateAsync()
        {
            Logger.LogDebug("Running migration {MigrationStep}","CreateDeployedFilesTable");

            if (!TableExists("statigenDeployedFile"))
            {
                Create.Table<StatigenDeployedFileSchema>().Do();
            }
            else
            {
                Logger.LogDebug("The database table {DbTable} already exists, skipping", "statigenDeployedFile");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Rows are keyed by an auto-increment id, not by site and path, so nothing in the table
        /// stops two rows for the same file.
        /// </summary>
        [TableName("statigenDeployedFile")]
        [PrimaryKey("id", AutoIncrement = true)]
        [ExplicitColumns]
        public class StatigenDeployedFileSchema
        {
            [Column("id")]
            [PrimaryKeyColumn(AutoIncrement = true, IdentitySeed = 1)]
            public int Id { get; set; }

            /// <summary>
            /// siteId is indexed, so reading a site's deployed files uses the index.
            /// </summary>
            [Column("siteId")]
            [Index(IndexTypes.NonClustered)]
            [NullSetting(NullSetting = NullSettings.Null)]
            public int SiteId { get; set; }

            [Column("path")]
            public string Path { get; set; } = string.Empty;

            /// <summary>
            /// checksum is a string column, not nullable, and defaults to empty.
            /// </summary>
            [Column("checksum")]
            public string Checksum { get; set; } = string.Empty;

        }
    }
}
