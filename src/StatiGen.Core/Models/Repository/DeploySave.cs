/*
 * NPoco row for the statigenDeploy table with an auto-incremented id, linking a deploy to its site
 * and build. Status defaults to "processing".
 */
using NPoco;
using System;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;

namespace StatiGen.Core.Models.Repository;

[TableName("statigenDeploy")]
[PrimaryKey("id", AutoIncrement = true)]
public class DeploySave
{
    [Column("id")] public int Id { get; set; }

    [Column("siteId")]
    public int SiteId { get; set; }

    [Column("buildId")]
    public int BuildId { get; set; }

    [Column("created")] public DateTime Created { get; set; } = DateTime.UtcNow;
    [Column("status")] public string Status { get; set; } = "processing";
}
