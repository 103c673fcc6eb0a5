using StatiGen.Core.Constants;
using System.Linq;
using repo = StatiGen.Core.Models.Repository;

namespace StatiGen.Core.Models.Data
{
    /// <summary>
    /// Pairs a node id with a related node id and converts to and from the repository save model.
    /// </summary>
    public class ContentRelationship
    {
        public int NodeId { get; set; }

        public int RelatedId { get; set; }

        /// <summary>
        /// Updates the local instance from the source
        /// </summary>
        /// <param name="item"></param>
        public ContentRelationship PumpMembers(repo.ContentRelationshipSave item)
        {
            // Returns this so the call can follow construction, as in new
            // ContentRelationship().PumpMembers(x).
            NodeId = item.NodeId;
            RelatedId = item.RelatedId;

            return this;
        }

        /// <summary>
        /// Returns a new object for saving to the repository
        /// </summary>
        /// <returns></returns>
        public repo.ContentRelationshipSave ToSave()
        {
            // Each call builds a new save object, so changing it does not change this instance.
            return new repo.ContentRelationshipSave()
            {
                NodeId = NodeId,
                RelatedId = RelatedId,
            };
        }
    }
}
