/*
 * Adds the nullable mode and multiSite columns to statigenSite, skipping each one that already
 * exists so the migration can run again.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Infrastructure.Migrations;

namespace StatiGen.Core.Migrations
{
    public class SiteTableAddBuildMode : AsyncMigrationBase
    {
        public SiteTableAddBuildMode(IMigrationContext context) : base(context) { }

        protected override Task MigrateAsync()
        {
            Logger.LogDebug("Running migration {MigrationStep}", "Build Mode Added to the Site Table");

            // If the site table is missing, neither column is added and nothing is logged.
            if (TableExists("statigenSite"))
            {
                if (!ColumnExists("statigenSite", "mode"))
                {
                    // mode is limited to 100 characters while multiSite allows 4000; both are
                    // nullable, so existing rows need no value.
                    Create.Column("mode").OnTable("statigenSite").AsString(100).Nullable().Do();
                }
                else
                {
                    Logger.LogDebug("The column mode in the table {DbTable} already exists, skipping", "statigenSite");
                }

                if (!ColumnExists("statigenSite", "multiSite"))
                {
                    Create.Column("multiSite").OnTable("statigenSite").AsString(4000).Nullable().Do();
                }
                else
                {
                    Logger.LogDebug("The column multiSite in the table {DbTable} already exists, skipping", "statigenSite");
                }
            }

            return Task.CompletedTask;
        }
    }
}
