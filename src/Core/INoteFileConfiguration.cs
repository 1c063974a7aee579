/*
 * Supplies the blob storage connection string and attachment container name to the storage
 * classes.
 */
namespace PelleLix.Core.Configuration
{
    public interface INoteFileConfiguration
    {
        string NoteFileAzureBlobStorageConnectionString { get; }
        string NoteFileAttachmentAzureBlobContainerName { get; }
    }
}
