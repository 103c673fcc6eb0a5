/*
 * Creates the statigenSite table when it is missing and only logs when it exists. Each row holds
 * an auto-increment id, an autoPublish flag, a name, a content root node id, a host name, builder
 * and deployer strings, three unbounded text columns and the figures for the last publish. The
 * schema class maps these columns for NPoco as well as defining the table.
 */
using NPoco;
using Umbraco.Cms.Infrastructure.Migrations;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;
using NPoco.FluentMappings;
using Microsoft.Extensions.Logging;

namespace StatiGen.Core.Migrations
{
    public class CreateSiteTable : AsyncMigrationBase
    {
        public CreateSiteTable(IMigrationContext context)
            : base(context)
        { }

        protected override Task MigrateAsync()
        {
            Logger.LogDebug("Running migration {MigrationStep}","CreateSiteTable");

            if (!TableExists("statigenSite"))
            {
                Create.Table<StatigenSiteSchema>().Do();
            } else {
                Logger.LogDebug("The database table {DbTable} already exists, skipping", "statigenSite");
            }

            return Task.CompletedTask;
        }

        [TableName("statigenSite")]
        [PrimaryKey("id", AutoIncrement = true)]
        [ExplicitColumns]
        public class StatigenSiteSchema
        {
            [Column("id")]
            [PrimaryKeyColumn(AutoIncrement = true, IdentitySeed = 1)]
            public int Id { get; set; }
            /// <summary>
            /// AutoPublish has no initializer, so it is false on a new instance.
            /// </summary>
            [Column("autoPublish")]
            public bool AutoPublish { get; set; }

            [Column("name")]
            [NullSetting(NullSetting = NullSettings.Null)]
            public string? Name { get; set; }

            /// <summary>
            /// The property is a non-nullable int, so a new instance carries 0 here until it is
            /// set, even though the column itself allows null.
            /// </summary>
            [Column("contentRootNode")]
            [NullSetting(NullSetting = NullSettings.Null)]
            public int ContentRootNode { get; set; }

            [Column("hostName")]
            [NullSetting(NullSetting = NullSettings.Null)]
            public string? HostName { get; set; }

            [Column("builder")]
            [NullSetting(NullSetting = NullSettings.Null)]
            public string? Builder { get; set; }

            [Column("deployer")]
            [NullSetting(NullSetting = NullSettings.Null)]
            public string? Deployer { get; set; }

            /// <summary>
            /// DeployerOptions, Transformers and Assets use NTEXT, so their contents are not cut to
            /// a fixed column length. This schema does not set the format of the text they hold.
            /// </summary>
            [Column("deployerOptions")]
            [SpecialDbType(SpecialDbTypes.NTEXT)]
            [NullSetting(NullSetting = NullSettings.Null)]
            public string? DeployerOptions { get; set; } // may be empty

            [Column("transformers")]
            [SpecialDbType(SpecialDbTypes.NTEXT)]
            [NullSetting(NullSetting = NullSettings.Null)]
            public string? Transformers { get; set; } // may be empty

            [Column("assets")]
            [SpecialDbType(SpecialDbTypes.NTEXT)]
            [NullSetting(NullSetting = NullSettings.Null)]
            public string? Assets { get; set; } // may be empty

            /// <summary>
            /// LastPublishedDate is a non-nullable DateTime with no initializer, so a new instance
            /// holds DateTime.MinValue until it is set.
            /// </summary>
            [Column("lastPublishedDate")]
            [NullSetting(NullSetting = NullSettings.Null)]
            public System.DateTime LastPublishedDate { get; set; }

            [Column("lastPublishedTimeTaken")]
            [NullSetting(NullSetting = NullSettings.Null)]
            public int LastPublishedTimeTaken { get; set; }
        }
    }
}
