/*
 * NPoco row for the statigenDeployLog table with an auto-incremented id, linking a level and
 * message to a deploy and a document. DeployLog converts to and from it, and Created defaults to
 * the UTC time.
 */
using NPoco;
using System;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;

namespace StatiGen.Core.Models.Repository;

[TableName("statigenDeployLog")]
[PrimaryKey("id", AutoIncrement = true)]
public class DeployLogSave
{
    [Column("id")] public int Id { get; set; }

    [Column("deployId")]
    public int DeployId { get; set; }

    [Column("documentId")]
    public int DocumentId { get; set; }

    [Column("created")] public DateTime Created { get; set; } = DateTime.UtcNow;
    [Column("level")] public string Level { get; set; } = string.Empty;
    [Column("message")] public string Message { get; set; } = string.Empty;
}
