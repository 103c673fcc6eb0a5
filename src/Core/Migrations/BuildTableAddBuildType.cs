using Microsoft.Extensions.Logging;
using Umbraco.Cms.Infrastructure.Migrations;


namespace StatiGen.Core.Migrations
{
   public class BuildTableAddBuildType : MigrationBase
    {
        public BuildTableAddBuildType(IMigrationContext context)
            : base(context)
        { }

        protected override void Migrate()
        {
            Logger.LogDebug("Running migration {MigrationStep}", "buildType to the Build Table");


            if (TableExists("statigenBuild"))
            {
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
        }

    }
}
