/*
 * NPoco row for statigenPermissions with an auto-incremented id, storing a user group's flags as
 * columns and its group and site maps as JSON text.
 */
using NPoco;
using System;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;

namespace StatiGen.Core.Models.Repository;

[TableName("statigenPermissions")]
[PrimaryKey("id", AutoIncrement = true)]
public class PermissionsSave
{
    [Column("id")] public int Id { get; set; }
    [Column("created")] public DateTime Created { get; set; } = DateTime.UtcNow;

    [Column("userGroupId")]
    public int UserGroupId { get; set; }

    [Column("managePermissions")] public bool ManagePermissions { get; set; }
    [Column("createSiteGroup")] public bool CreateSiteGroup { get; set; }
    /// <summary>
    /// Empty defaults here make Permissions.PumpMembers fall back to empty dictionaries, because ""
    /// deserialises to null.
    /// </summary>
    [Column("groups")] public string Groups { get; set; } = string.Empty;
    [Column("sites")] public string Sites { get; set; } = string.Empty;
}
