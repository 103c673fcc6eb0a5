/*
 * NPoco row for statigenPendingChange with an auto-incremented id; here Action is nullable, while
 * PendingChange defaults it to "unknown".
 */
using NPoco;
using System;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;

namespace StatiGen.Core.Models.Repository;

[TableName("statigenPendingChange")]
[PrimaryKey("id", AutoIncrement = true)]
public class PendingChangeSave
{
    [Column("id")] public int Id { get; set; }

    [Column("siteId")]
    public int SiteId { get; set; }

    [Column("nodeId")]
    public int NodeId { get; set; }

    [Column("action")]
    public string? Action { get; set; }
}
