/*
 * Adds a nullable siteRootNode column of up to 4000 characters to statigenSite once, when the
 * table exists; a second run only logs that the column is present.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Infrastructure.Migrations;

namespace StatiGen.Core.Migrations
{
    public class SiteTableAddSiteRootNode : AsyncMigrationBase
    {
        public SiteTableAddSiteRootNode(IMigrationContext context) : base(context) { }

        protected override Task MigrateAsync()
        {
            Logger.LogDebug("Running migration {MigrationStep}", "siteRootNode field added to the Site Table");

            // With no site table there is nothing to extend, so the migration completes without
            // changes.
            if (TableExists("statigenSite"))
            {
                if (!ColumnExists("statigenSite", "siteRootNode"))
                {
                    Create.Column("siteRootNode").OnTable("statigenSite").AsString(4000).Nullable().Do();
                }
                else
                {
                    Logger.LogDebug("The column siteRootNode in the table {DbTable} already exists, skipping", "statigenSite");
                }
             }

            return Task.CompletedTask;
        }
    }
}
