/*
 * Adds a nullable int buildId column to statigenDeploy, but only when that table exists and lacks
 * the column. If the table is missing, the step does nothing, so it has an effect only when it
 * runs after the table is created.
 */
using Microsoft.Extensions.Logging;
using Umbraco.Cms.Infrastructure.Migrations;


namespace StatiGen.Core.Migrations
{
   public class DeployTableAddBuildId : AsyncMigrationBase
    {
        public DeployTableAddBuildId(IMigrationContext context)
            : base(context)
        { }

        protected override Task MigrateAsync()
        {
            Logger.LogDebug("Running migration {MigrationStep}", "BuildDeployed to the Deploy Table");


            if (TableExists("statigenDeploy"))
            {
                if (!ColumnExists("statigenDeploy", "buildId"))
                {

                    // Nullable lets rows already in the table take the new column without a value.
                    Create.Column("buildId")
                .OnTable("statigenDeploy")
                .AsInt32()
                .Nullable()
                .Do();
                }
                else
                {
                    Logger.LogDebug("The column buildDeployed in the table {DbTable} already exists, skipping", "statigenDeploy");
                }
            }

            return Task.CompletedTask;
        }

    }
}
