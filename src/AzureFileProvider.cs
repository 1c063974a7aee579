/*
 * Wraps Azure Blob Storage calls made with the connection string from the injected configuration:
 * uploading a stream with headers and metadata, listing blobs by name prefix, opening a blob as a
 * download stream, and issuing a one-hour read-only SAS URI. Every method builds a fresh container
 * client from that connection string and the container name passed in, so no client state is
 * shared between calls. Only UploadBlob creates the container.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using PelleLix.Core.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Azure.Storage.Blobs.Models;
using System.Threading;
using System.Linq;

namespace PelleLix.FileStorage
{
    public interface IAzureFileProvider
    {
        Task<string> UploadBlob(Stream fileStream,
                                       string blobContainerName,
                                       string fileName,
                                       string fileContentType,
                                       string fileCacheControl,
                                       IDictionary<string, string> blobMetadata = null,
                                       CancellationToken cancellationToken = default(CancellationToken));
        Task<List<BlobItem>> GetBlobs(string blobContainerName, string blobPrefix);

        Uri GetBlobUri(string blobContainerName, string blobName);

        Task<BlobDownloadStreamingResult> DownloadStreaming(string blobContainerName, string blobName);
    }

    public class AzureFileProvider : IAzureFileProvider
    {
        private readonly INoteFileConfiguration _configuration;

        public AzureFileProvider(INoteFileConfiguration configuration)
        {
            _configuration = configuration;
        }

        public async Task<string> UploadBlob(Stream fileStream,
                                       string blobContainerName,
                                       string fileName,
                                       string fileContentType,
                                       string fileCacheControl,
                                       IDictionary<string, string> blobMetadata = null,
                                       CancellationToken cancellationToken = default(CancellationToken))
        {
            var container = new BlobContainerClient(
    _configuration.NoteFileAzureBlobStorageConnectionString,
    blobContainerName);
            // PublicAccessType.Blob lets anyone read a single blob by its URL while the container
            // listing stays private; an existing container keeps its current access level.
            await container.CreateIfNotExistsAsync(PublicAccessType.Blob, cancellationToken: cancellationToken);


            var blob = container.GetBlobClient(fileName);

            await blob.UploadAsync(fileStream,
                                   new BlobHttpHeaders
                                   {
                                       ContentType = fileContentType,
                                       CacheControl = fileCacheControl,
                                   },
                                   metadata: blobMetadata,
                                   cancellationToken: cancellationToken);

            // The plain URI carries no SAS token, so reading it depends on that public access.
            return blob.Uri.AbsoluteUri;
        }

        public async Task<BlobDownloadStreamingResult> DownloadStreaming(string blobContainerName,
        string blobName)
        {
            var blobClient = GetBlobClient(blobContainerName, blobName);

            // Value unwraps the Azure response; the result holds an open content stream that the
            // caller has to dispose.
            return (await blobClient.DownloadStreamingAsync()).Value;
        }

        public Uri GetBlobUri(string blobContainerName, string blobName)
        {
            var blobClient = GetBlobClient(blobContainerName, blobName);

            // Signing a SAS needs the account key from the connection string; the link grants read
            // only and expires an hour after the call, so one issued at 09:00 UTC stops working at
            // 10:00 UTC.
            return blobClient.GenerateSasUri(BlobSasPermissions.Read, DateTimeOffset.UtcNow.AddHours(1));
        }

        /// <summary>
        /// Only builds references, so a missing container or blob surfaces when the returned client
        /// is used.
        /// </summary>
        private BlobClient GetBlobClient(string blobContainerName, string blobName)
        {
            BlobContainerClient container = new BlobContainerClient(
                _configuration.NoteFileAzureBlobStorageConnectionString,
                blobContainerName);
            
            return container.GetBlobClient(blobName);
        }

        public async Task<List<BlobItem>> GetBlobs(string blobContainerName, string blobPrefix)
        {
            BlobContainerClient container = new BlobContainerClient(
    _configuration.NoteFileAzureBlobStorageConnectionString,
    blobContainerName);

            // The listing is flat, so names under nested '/' segments are included;
            // BlobStates.None leaves out snapshots, versions and deleted blobs.
            var asyncBlobsResponse = container.GetBlobsAsync(Azure.Storage.Blobs.Models.BlobTraits.All,
                                                             Azure.Storage.Blobs.Models.BlobStates.None,
                                                             blobPrefix);

            // Reads every page of results into one in-memory list.
            return await asyncBlobsResponse.ToListAsync();
        }
    }
}
