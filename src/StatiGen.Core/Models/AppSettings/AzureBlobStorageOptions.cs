namespace StatiGen.Core.Models.AppSettings
{
    /// <summary>
    /// Settings for the blob storage container. The string properties default to empty strings
    /// rather than null.
    /// </summary>
    public class AzureBlobStorageOptions
    {
        /// <summary>
        /// These are the allowed ConnectionType values. The property defaults to
        /// ConnectionTypeConnectionDetails.
        /// </summary>
        public const string ConnectionTypeConnectionDetails = "ConnectionDetails";
        public const string ConnectionTypeManagedIdentity = "ManagedIdentity";


        /// <summary>
        /// Gets or sets the connection type.
        /// </summary>
        public string ConnectionType { get; set; } = AzureBlobStorageOptions.ConnectionTypeConnectionDetails;

        /// <summary>
        /// Gets or sets the account name (without .blob.core.windows.net).
        /// </summary>
        public string AccountName { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the account key.
        /// </summary>
        public string AccountKey { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the name of the container.
        /// </summary>
        public string ContainerName { get; set; } = string.Empty;

    }
}
