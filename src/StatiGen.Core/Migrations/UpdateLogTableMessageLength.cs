/*
 * Widens the message column of the build log and deploy log tables to the provider's unlimited
 * text type and makes both columns nullable. It runs only when statigenBuildLog exists and the
 * database is not SQLite. Each column is altered only when ColumnExists reports it.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Infrastructure.Migrations;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;

namespace StatiGen.Core.Migrations
{
    public class UpdateLogTableMessageLength : AsyncMigrationBase
    {
        public UpdateLogTableMessageLength(IMigrationContext context) : base(context) { }

        protected override Task MigrateAsync()
        {
            Logger.LogDebug("Running migration {MigrationStep}", "Updating Message Table Length");

            // SQLite cannot alter columns (it throws and fails the plan), and its message columns are TEXT already
            if (TableExists("statigenBuildLog") && SqlSyntax.ProviderName != "Microsoft.Data.Sqlite")
            {
                // The type name is resolved once from the SQL syntax provider, so both tables get
                // the same unlimited-length type in that provider's own spelling, such as
                // NVARCHAR(MAX) on SQL Server.
                var specialType = SqlSyntax.GetSpecialDbType(new SpecialDbType(SpecialDbTypes.NVARCHARMAX));

                if (ColumnExists("statigenBuildLog", "message"))
                {
                    Alter.Table("statigenBuildLog")
                        .AlterColumn("message")
                        .AsCustom(specialType)
                        .Nullable()
                        .Do();
                }
                else
                {
                    Logger.LogDebug("The column message in the table {DbTable} already exists, skipping", "statigenBuildLog");
                }

                // This check is separate from the table guard above, which only looks at
                // statigenBuildLog.
                if (ColumnExists("statigenDeployLog", "message"))
                {
                    Alter.Table("statigenDeployLog")
                        .AlterColumn("message")
                        .AsCustom(specialType)
                        .Nullable()
                        .Do();
                }
                else
                {
                    Logger.LogDebug("The column message in the table {DbTable} already exists, skipping", "statigenDeployLog");
                }
            }

            return Task.CompletedTask;
        }
    }
}
