/*
 * Adds two nullable columns to statigenSite: a deployBlocked flag and a deployBlockedReason text
 * of up to 4000 characters. Each is checked separately, so a database that already has one of them
 * still gets the other.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Infrastructure.Migrations;
using Umbraco.Extensions;

namespace StatiGen.Core.Migrations
{
    public class SiteTableAddSiteDeployBlocked : AsyncMigrationBase
    {
        public SiteTableAddSiteDeployBlocked(IMigrationContext context) : base(context) { }

        protected override Task MigrateAsync()
        {
            // Unlike the sibling migrations, progress messages are logged only when the site table
            // exists; without it the migration returns having done nothing.
            if (TableExists("statigenSite"))
            {
                Logger.LogDebug("Running migration {MigrationStep}", "Column deployBlocked being added to the Site Table");

                if (!ColumnExists("statigenSite", "deployBlocked"))
                {
                    // The boolean is nullable, so rows that existed before the migration hold null
                    // rather than false.
                    Create.Column("deployBlocked").OnTable("statigenSite").AsBoolean().Nullable().Do();
                }
                else
                {
                    Logger.LogDebug("The column deployBlocked in the table {DbTable} already exists, skipping", "statigenSite");
                }

                Logger.LogDebug("Running migration {MigrationStep}", "Column deployBlockedReason being added to the Site Table");

                if (!ColumnExists("statigenSite", "deployBlockedReason"))
                {
                    Create.Column("deployBlockedReason").OnTable("statigenSite").AsString(4000).Nullable().Do();
                }
                else
                {
                    Logger.LogDebug("The column deployBlockedReason in the table {DbTable} already exists, skipping", "statigenSite");
                }
            }

            return Task.CompletedTask;
        }
    }
}
