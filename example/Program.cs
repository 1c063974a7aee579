/*
 * Command-line example that uploads each given file for one tenant through the repository, then
 * lists every blob under that tenant's prefix with its size and a read link. The connection string
 * comes from an environment variable and otherwise falls back to the local storage emulator, so
 * the example runs with no setup beyond a running emulator. It returns exit code 1 when arguments
 * are too few and 0 after the listing.
 */
using Azure.Storage.Blobs;
using PelleLix.Core.Configuration;
using PelleLix.Core.Domain;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PelleLix.FileStorage.Example
{
    public class ExampleConfiguration : INoteFileConfiguration
    {
        /// <summary>
        /// When the variable is unset, "UseDevelopmentStorage=true" points the clients at the local
        /// storage emulator.
        /// </summary>
        public string NoteFileAzureBlobStorageConnectionString { get; } =
            Environment.GetEnvironmentVariable("NoteFileAzureBlobStorageConnectionString") ?? "UseDevelopmentStorage=true";

        public string NoteFileAttachmentAzureBlobContainerName { get; } = "attachments";
    }

    public class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Needs a tenant plus at least one file, so running with only "acme" prints the usage
            // and exits with 1.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <tenant> <file>...");
                return 1;
            }

            var tenantCode = args[0];
            var configuration = new ExampleConfiguration();
            var container = configuration.NoteFileAttachmentAzureBlobContainerName;
            IFileRepository repository = new AzureFileRepository(configuration);
            IAzureFileProvider provider = new AzureFileProvider(configuration);

            // UploadFileV2 expects the container to exist.
            await new BlobContainerClient(configuration.NoteFileAzureBlobStorageConnectionString, container).CreateIfNotExistsAsync();

            foreach (var path in args.Skip(1))
            {
                // The extension is lowercased first, so "Report.PDF" maps to application/pdf; any
                // other extension, or none, becomes application/octet-stream.
                var contentType = Path.GetExtension(path).ToLowerInvariant() switch
                {
                    ".pdf" => "application/pdf",
                    ".txt" => "text/plain",
                    _ => "application/octet-stream",
                };
                // The whole file is read into memory, and the call passes an empty data list name
                // and no related record.
                var uploaded = await repository.UploadFileV2(Path.GetFileName(path), tenantCode, "", null, File.ReadAllBytes(path), contentType);
                Console.WriteLine($"{uploaded.LocatedAtURL} uploaded: {uploaded.WasSuccessfullyUploaded}");
            }

            // The trailing slash limits the listing to names under the tenant's folder, so "acme/"
            // does not match "acme2/x.txt".
            foreach (var blob in await provider.GetBlobs(container, $"{tenantCode}/"))
            {
                Console.WriteLine($"{blob.Name} ({blob.Properties.ContentLength} bytes)");
                // The tests show this link can read a blob even from a container without public
                // access.
                Console.WriteLine($"  read link: {provider.GetBlobUri(container, blob.Name)}");
            }
            return 0;
        }
    }
}
