/*
 * NPoco row for the statigenBuild table with an auto-incremented id; Build.ToSave and
 * Build.PumpMembers convert to and from it.
 */
using NPoco;
using System;
using Umbraco.Cms.Infrastructure.Persistence.DatabaseAnnotations;

namespace StatiGen.Core.Models.Repository;

[TableName("statigenBuild")]
[PrimaryKey("id", AutoIncrement = true)]
public class BuildSave
{
    [Column("id")] public int Id { get; set; }

    /// <summary>
    /// Umbraco's NullSetting annotation marks the siteId column as NOT NULL.
    /// </summary>
    [Column("siteId")]
    [NullSetting(NullSetting = NullSettings.NotNull)]
    public int SiteId { get; set; }

    [Column("created")] public DateTime Created { get; set; } = DateTime.UtcNow;
    [Column("buildType")] public string BuildType { get; set; } = "unknown";
    [Column("status")] public string Status { get; set; } = "processing";
}
