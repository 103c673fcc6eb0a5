/*
 * Row for statigenContentRelationship that links a node id to a related id; no primary key is
 * declared.
 */
using NPoco;

namespace StatiGen.Core.Models.Repository
{
    [TableName("statigenContentRelationship")]
    public class ContentRelationshipSave
    {
        [Column("nodeId")]
        public int NodeId { get; set; }

        [Column("relatedId")]
        public int RelatedId { get; set; }
    }
}
