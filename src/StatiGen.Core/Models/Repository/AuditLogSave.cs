/*
 * NPoco row type for the statigenAuditLog table, whose id the database auto-increments on insert.
 * Each row records which user acted on which site, the action with its id, and a message.
 */
using System.ComponentModel.DataAnnotations;
using NPoco;

namespace StatiGen.Core.Models.Repository
{
    [TableName("statigenAuditLog")]
    [PrimaryKey("id", AutoIncrement = true)]
    public class AuditLogSave
    {
        [Column("id")]
        public int Id { get; set; }
        [Column("userId")]
        public int UserId { get; set; }
        [Column("siteId")]
        public int SiteId { get; set; }
        /// <summary>
        /// Defaults to the UTC time the object is constructed, not the time the row is inserted.
        /// </summary>
        [Column("created")]
        public DateTime Created { get; set; } = DateTime.UtcNow;
        [Column("action")]
        public string Action { get; set; } = string.Empty;
        [Column("actionId")]
        public string ActionId { get; set; } = string.Empty;
        [Column("message")]
        public string Message { get; set; } = string.Empty;
    }
}
