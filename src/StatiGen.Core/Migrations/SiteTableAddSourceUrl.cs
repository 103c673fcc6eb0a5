/*
 * Adds a nullable sourceUrl column of up to 4000 characters to statigenSite if the table exists
 * and lacks it, so a rerun only logs.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Infrastructure.Migrations;

namespace StatiGen.Core.Migrations
{
    public class SiteTableAddSourceUrl : AsyncMigrationBase
    {
        public SiteTableAddSourceUrl(IMigrationContext context) : base(context) { }

        protected override Task MigrateAsync()
        {
            Logger.LogDebug("Running migration {MigrationStep}", "SourceUrl to the Site Table");

            if (TableExists("statigenSite"))
            {
                // Checking first keeps a repeated run from failing on a duplicate column.
                if (!ColumnExists("statigenSite", "sourceUrl"))
                {
                    Create.Column("sourceUrl").OnTable("statigenSite").AsString(4000).Nullable().Do();
                }
                else
                {
                    Logger.LogDebug("The column sourceUrl in the table {DbTable} already exists, skipping", "statigenSite");
                }
             }

            return Task.CompletedTask;
        }
    }
}
