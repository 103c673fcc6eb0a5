/*
 * Groups storage settings: Azure Blob Storage options and a working path, both non-null by
 * default.
 */
namespace StatiGen.Core.Models.AppSettings
{
    public class StorageOptions
    {
        public AzureBlobStorageOptions AzureBlobStorage { get; set; } = new AzureBlobStorageOptions();
        
        public string WorkPath { get; set; } = "statigen-work-path";
    }
}
