/*
 * NPoco row for statigenDeployedFile with an auto-incremented id, storing a file's path and
 * checksum for a site.
 */
using NPoco;

namespace StatiGen.Core.Models.Repository
{
    [TableName("statigenDeployedFile")]
    [PrimaryKey("id", AutoIncrement = true)]
    public class DeployedFileSave
    {
        [Column("id")]
        public int Id { get; set; }

        [Column("siteId")]
        public int SiteId { get; set; }

        [Column("path")]
        public string Path { get; set; } = string.Empty;

        [Column("checksum")] 
        public string Checksum { get; set; } = string.Empty;

    }
}
