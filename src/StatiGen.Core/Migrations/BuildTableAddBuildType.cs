using Microsoft.Extensions.Logging;
using Umbraco.Cms.Infrastructure.Migrations;


namespace StatiGen.Core.Migrations
{
   /// <summary>
   /// Adds buildType as a nullable column, so build rows that already exist need no value.
   /// </summary>
   public class BuildTableAddBuildType : AsyncMigrationBase
    {
        public BuildTableAddBuildType(IMigrationContext context)
            : base(context)
        { }

        protected override Task MigrateAsync()
        {
            Logger.LogDebug("Running migration {MigrationStep}", "buildType to the Build Table");


            // If the build table is missing, no column is created and nothing is logged.
            if (TableExists("statigenBuild"))
            {
                // The column check lets the step run again on a database that already has the
                // column.
                if (!ColumnExists("statigenBuild", "buildType"))
                {

                    Create.Column("buildType")
                .OnTable("statigenBuild")
                .AsString()
                .Nullable()
                .Do();
                }
                else
                {
                    Logger.LogDebug("The column buildType in the table {DbTable} already exists, skipping", "statigenBuild");
                }
            }

            return Task.CompletedTask;
        }

    }
}
