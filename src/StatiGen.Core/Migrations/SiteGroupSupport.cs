/*
 * Adds site grouping to the schema by creating the statigenSiteGroup table from the nested schema
 * class, then giving statigenSite a nullable groupId foreign key to it. Each step checks for its
 * table or column first, so running the migration again skips the work and only logs.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Infrastructure.Migrations;
using NPoco;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;

namespace StatiGen.Core.Migrations
{
    public class SiteGroupSupport : AsyncMigrationBase
    {
        public SiteGroupSupport(IMigrationContext context) : base(context)
        {
        }

        [TableName("statigenSiteGroup")]
        [PrimaryKey("id", AutoIncrement = true)]
        [ExplicitColumns]
        public class StatigenSiteGroupSchema
        {
            /// <summary>
            /// Ids start at 1 and are assigned by the database, so inserts leave Id unset.
            /// </summary>
            [PrimaryKeyColumn(AutoIncrement = true, IdentitySeed = 1)]
            [Column("id")]
            public int Id { get; set; }

            /// <summary>
            /// The column is created NOT NULL; the nullable string type only affects C# warnings,
            /// not the schema.
            /// </summary>
            [Column("name")]
            [NullSetting(NullSetting = NullSettings.NotNull)]
            public string? Name { get; set; }
        }
        protected override Task MigrateAsync()
        {
            Logger.LogDebug("Running migration {MigrationStep}", "Adding Site Group Table Support");
            if (!TableExists("statigenSiteGroup"))
            {
                Create.Table<StatigenSiteGroupSchema>().Do();
            }
            else
            {
                Logger.LogDebug("The database table {DbTable} already exists, skipping", "statigenSiteGroup");
            }

            // When statigenSite does not exist yet, the column step is skipped without logging.
            if (TableExists("statigenSite"))
            {
                if (!ColumnExists("statigenSite", "groupId"))
                {
                    // The column is nullable, so existing sites stay ungrouped. This step runs
                    // after the group table step so the foreign key has a table to reference.
                    Create.Column("groupId").OnTable("statigenSite").AsInt32().Nullable().ForeignKey("statigenSiteGroup", "id").Do();
                }
                else
                {
                    Logger.LogDebug("The column groupId in the table {DbTable} already exists, skipping", "statigenSite");
                }
            }

            return Task.CompletedTask;
         }
    } 
}
