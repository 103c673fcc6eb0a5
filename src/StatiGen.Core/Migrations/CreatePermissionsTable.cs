/*
 * Creates the statigenPermissions table on first run and leaves an existing one untouched. Each
 * row holds a userGroupId, two boolean flags, a created timestamp and two unbounded text columns
 * named groups and sites.
 */
using System.Reflection.PortableExecutable;
using Microsoft.Extensions.Logging;
using NPoco;
using Umbraco.Cms.Infrastructure.Migrations;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;

namespace StatiGen.Core.Migrations
{
    public class CreatePermissionsTable : AsyncMigrationBase
    {

        public CreatePermissionsTable(IMigrationContext context)
            : base(context)
        { }

        protected override Task MigrateAsync()
        {
            Logger.LogDebug("Running migration {MigrationStep}","CreatePermissionsTable");

            if (!TableExists("statigenPermissions"))
            {
                Create.Table<StatigenPermissionsSchema>().Do();
            } else {
                Logger.LogDebug("The database table {DbTable} already exists, skipping", "statigenPermissions");
            }

            return Task.CompletedTask;
        }


        [TableName("statigenPermissions")]
        [PrimaryKey("id", AutoIncrement = true)]
        [ExplicitColumns]
        public class StatigenPermissionsSchema // object for umbraco data table
        {
            [Column("id")]
            [PrimaryKeyColumn(AutoIncrement = true, IdentitySeed = 1)]
            public int Id { get; set; }

            /// <summary>
            /// userGroupId has no index and no unique constraint, so the schema allows several rows
            /// for one user group.
            /// </summary>
            [Column("userGroupId")]
            public int UserGroupId { get; set; }


            /// <summary>
            /// The two boolean properties have no initializer, so they are false on new instances.
            /// </summary>
            [Column("managePermissions")]
            public bool ManagePermissions { get; set; }


            [Column("createSiteGroup")]
            public bool CreateSiteGroup { get; set; }

            [Column("created")]
            public System.DateTime Created { get; set; } = System.DateTime.UtcNow;


            /// <summary>
            /// NTEXT gives an unbounded text column rather than the default sized string column.
            /// The column allows null in the database, although the property starts as an empty
            /// string.
            /// </summary>
            [Column("groups")]
            [SpecialDbType(SpecialDbTypes.NTEXT)]
            [NullSetting(NullSetting = NullSettings.Null)]
            public string Groups { get; set; } = string.Empty;


            [Column("sites")]
            [SpecialDbType(SpecialDbTypes.NTEXT)]
            [NullSetting(NullSetting = NullSettings.Null)]
            public string Sites { get; set; } = string.Empty;

        }
    }
}
