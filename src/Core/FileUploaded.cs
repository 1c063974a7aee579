/*
 * Result of an upload: the blob's URL and whether storing it succeeded.
 */
namespace PelleLix.Core.Domain.Events
{
    public class FileUploaded
    {
        public string LocatedAtURL { get; set; } = string.Empty;
        public bool WasSuccessfullyUploaded { get; set; }
    }
}
