/*
 * Adds a nullable postBuildActions text column of up to 4000 characters to statigenSite when the
 * table exists and the column does not; otherwise it only logs or does nothing.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Infrastructure.Migrations;

namespace StatiGen.Core.Migrations
{
    public class SiteTableAddExtendedBuildActions : AsyncMigrationBase
    {
        public SiteTableAddExtendedBuildActions(IMigrationContext context) : base(context) { }

        protected override Task MigrateAsync()
        {
            Logger.LogDebug("Running migration {MigrationStep}", "PostBuildActions to the Site Table");

            // A missing site table makes this migration a silent no-op.
            if (TableExists("statigenSite"))
            {
                if (!ColumnExists("statigenSite", "postBuildActions"))
                {
                    Create.Column("postBuildActions").OnTable("statigenSite").AsString(4000).Nullable().Do();
                }
                else
                {
                    Logger.LogDebug("The column postBuildActions in the table {DbTable} already exists, skipping", "statigenSite");
                }
             }

            return Task.CompletedTask;
        }
    }
}
