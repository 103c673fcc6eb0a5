/*
 * Holds deploy changes as three string lists: created, updated and deleted, each starting empty.
 */
namespace StatiGen.Core.Models
{
    public class DeployChanges
    {
        public List<string> Created { get; set; } = new List<string>();
        public List<string> Updated { get; set; } = new List<string>();
        public List<string> Deleted { get; set; } = new List<string>();
    }
}
