/*
 * NPoco row type for the statigenBuildLog table, whose id auto-increments. Each row ties a level
 * and message to a build and a document.
 */
using System.ComponentModel.DataAnnotations;
using NPoco;

namespace StatiGen.Core.Models.Repository
{
    [TableName("statigenBuildLog")]
    [PrimaryKey("id", AutoIncrement = true)]
    public class BuildLogSave
    {
        [Column("id")]
        public int Id { get; set; }
        [Column("buildId")]
        public int BuildId { get; set; }
        [Column("documentId")]
        public int DocumentId { get; set; }
        /// <summary>
        /// Set in UTC when the object is constructed, not when it is saved.
        /// </summary>
        [Column("created")]
        public DateTime Created { get; set; } = DateTime.UtcNow;
        [Column("level")]
        public string Level { get; set; } = string.Empty;
        [Column("message")]
        public string Message { get; set; } = string.Empty;
    }
}
