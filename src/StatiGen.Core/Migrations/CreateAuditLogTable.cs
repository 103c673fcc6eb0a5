/*
 * Creates the statigenAuditLog table when an Umbraco migration plan runs this step, with the
 * nested schema class defining its columns and indexes. MigrateAsync checks for the table first,
 * so running the step on a database that already has it only logs and changes nothing. An existing
 * table is never altered to match later edits to the schema class.
 */
using Microsoft.Extensions.Logging;
using NPoco;

using System.Security.Cryptography;
using Umbraco.Cms.Infrastructure.Migrations;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;

namespace StatiGen.Core.Migrations
{
    public class CreateAuditLogTable : AsyncMigrationBase
    {

        public CreateAuditLogTable(IMigrationContext context)
            : base(context)
        { }

        protected override Task MigrateAsync()
        {
            Logger.LogDebug("Running migration {MigrationStep}","CreateAuditLogTable");

            // The existence check makes the step repeatable; without it Create.Table would try to
            // create a table that is already there.
            if (!TableExists("statigenAuditLog"))
            {
                Create.Table<StatigenAuditLogSchema>().Do();
            }
            else
            {
                Logger.LogDebug("The database table {DbTable} already exists, skipping", "statigenAuditLog");
            }

            // All work here is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }


        [TableName("statigenAuditLog")]
        [PrimaryKey("id", AutoIncrement = true)]
        [ExplicitColumns]
        public class StatigenAuditLogSchema
        {
            [Column("id")]
            [PrimaryKeyColumn(AutoIncrement = true, IdentitySeed = 1)]
            public int Id { get; set; }

            [Column("userId")]
            [Index(IndexTypes.NonClustered)]
            [NullSetting(NullSetting = NullSettings.Null)]
            public int UserId { get; set; }

            [Column("siteId")]
            [Index(IndexTypes.NonClustered)]
            [NullSetting(NullSetting = NullSettings.Null)]
            public int SiteId { get; set; }

            /// <summary>
            /// UtcNow is read when a schema instance is constructed, so a row written from a new
            /// instance gets a UTC timestamp unless Created is set.
            /// </summary>
            [Column("created")]
            public System.DateTime Created { get; set; } = System.DateTime.UtcNow;

            [Column("action")]
            public string? Action { get; set; } = string.Empty;

            [Column("actionId")]
            public string? ActionId { get; set; } = string.Empty;

            [Column("message")]
            public string? Message { get; set; } = string.Empty;


        }
    }
}
