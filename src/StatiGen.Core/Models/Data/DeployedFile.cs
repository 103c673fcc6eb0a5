/*
 * Records one file for a site by path and checksum, and converts it to and from the
 * DeployedFileSave row. PumpMembers copies all four values and returns this instance; ToSave
 * builds a new row.
 */
using StatiGen.Core.Models.Repository;

namespace StatiGen.Core.Models.Data
{
    public class DeployedFile
    {
        public int Id { get; set; }
        public int SiteId { get; set; }
        public string Path { get; set; } = string.Empty;
        public string Checksum { get; set; } = string.Empty;

        public DeployedFile PumpMembers(DeployedFileSave item)
        {
            Id = item.Id;
            SiteId = item.SiteId;
            Path = item.Path;
            Checksum = item.Checksum;
            return this;
        }

        public DeployedFileSave ToSave()
        {
            return new DeployedFileSave()
            {
                Id = Id,
                SiteId = SiteId,
                Path = Path,
                Checksum = Checksum
            };
        }

    }
}
