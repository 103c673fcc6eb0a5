/*
 * NPoco row for statigenSiteGroup; with ExplicitColumns, only the attributed id and name
 * properties are mapped.
 */
using NPoco;

namespace StatiGen.Core.Models.Repository;

[TableName("statigenSiteGroup")]
[PrimaryKey("id", AutoIncrement = true)]
[ExplicitColumns]
public class SiteGroupSave
{
    [Column("id")] public int Id { get; set; }
    [Column("name")] public string? Name { get; set; }
}
