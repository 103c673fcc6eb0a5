namespace StatiGen.Core.Models.AppSettings
{
    public class StorageArchiveOptions
    {
        /// <summary>
        /// Gets or sets whether the system should archive
        /// </summary>
        public bool Active { get; set; } = true;
        /// <summary>
        /// Default archive folder name, used when configuration supplies no output path.
        /// </summary>
        public string OutputPath { get; set; } = "statigen-archive";

        /// <summary>
        /// Gets or sets the compression level
        /// </summary>
        public int CompressionLevel { get; set; } = 2;

    }
}
