/*
 * Stores note-file attachments in the one configured container, under paths built from tenant,
 * optional data list and record ID, with a UTC timestamp before the file name. GetFullFilePath is
 * the single path rule shared by both uploads and the URL lookup, so changing it moves new files
 * and stops existing ones being found. UploadFile sends the bytes in one call, while UploadFileV2
 * stages fixed-size blocks and commits them as a list. Both store the original file name as
 * metadata, set a one-year cache header, and report success only for HTTP 201.
 */
using PelleLix.Core.Configuration;
using PelleLix.Core.Domain;
using PelleLix.Core.Domain.Events;
using B3.Common.OtherExtensions;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using System.Threading.Tasks;
using System.Text;
using System;
using System.IO;
using Azure.Storage.Blobs.Specialized;
using System.Collections.Generic;
using System.Linq;

namespace PelleLix.FileStorage
{
    public class AzureFileRepository : IFileRepository
    {
        private readonly INoteFileConfiguration _configuration;
        public AzureFileRepository(INoteFileConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Tenant "t1", list "notes", record "R7" and file "a.pdf" give "t1/notes/R7/" then a
        /// 14-digit UTC stamp, a hyphen and "a.pdf"; empty list and record give "t1/" then the
        /// stamp and name.
        /// </summary>
        internal string GetFullFilePath(string fileName, string tenantCode, string dataListName, string? relatedRecordFriendlyID, DateTime now)
        {
            var pathBuilder = new StringBuilder(tenantCode);
            if (!dataListName.IsNullOrEmpty()) pathBuilder.Append($"/{dataListName}");
            if (!relatedRecordFriendlyID.IsNullOrEmpty()) pathBuilder.Append($"/{relatedRecordFriendlyID}");
            pathBuilder.Append($"/").Append(now.ToString("yyyyMMddHHmmss-")).Append(fileName);
            return pathBuilder.ToString();
        }

        public string GetFileURLFor(string fileName, string tenantCode, string dataListName, string? relatedRecordFriendlyID)
        {
            var container = new BlobContainerClient(_configuration.NoteFileAzureBlobStorageConnectionString, _configuration.NoteFileAttachmentAzureBlobContainerName);
            var path = GetFullFilePath(fileName, tenantCode, dataListName, relatedRecordFriendlyID, DateTime.UtcNow);
            // The stored path holds the upload's timestamp: take the latest blob stored under this name, else the path for an upload now.
            var folder = path.Remove(path.LastIndexOf('/') + 1);
            // Listing by hierarchy with the folder as prefix returns only that folder's direct
            // children; the equal-length test matches names whose stamp has the same fixed width,
            // and since listings come back in name order, LastOrDefault picks the newest stamp.
            var storedPath = container.Exists()
                ? container.GetBlobsByHierarchy(delimiter: "/", prefix: folder)
                    .Where(item => item.IsBlob)
                    .Select(item => item.Blob.Name)
                    .LastOrDefault(name => name.Length == path.Length && name.EndsWith("-" + fileName))
                : null;
            // With no container or no match, the URL names a path stamped now.
            var blob = container.GetBlobClient(storedPath ?? path);

            return blob.Uri.AbsoluteUri;
        }

        [Obsolete]
        public async Task<FileUploaded> UploadFile(string fileName, string tenantCode, string dataListName, string? relatedRecordFriendlyID, byte[] contentBytes, string contentType)
        {
            var fileStream = new MemoryStream(contentBytes);
            var container = new BlobContainerClient(_configuration.NoteFileAzureBlobStorageConnectionString, _configuration.NoteFileAttachmentAzureBlobContainerName);
            // Only this upload creates the container; UploadFileV2 writes into it directly.
            await container.CreateIfNotExistsAsync(PublicAccessType.Blob);

            var blob = container.GetBlobClient(GetFullFilePath(fileName, tenantCode, dataListName, relatedRecordFriendlyID, DateTime.UtcNow));
            var metadata = new Dictionary<string, string> { { "OriginalFileName", fileName } };
            var uploadOptions = new BlobHttpHeaders { ContentType = contentType, CacheControl = "max-age=31536000" };

            var result = await blob.UploadAsync(fileStream, httpHeaders: uploadOptions, metadata: metadata);

            // Failed requests throw instead of returning, so false here means a non-error status
            // other than 201 Created.
            return new FileUploaded(){ LocatedAtURL = blob.Uri.AbsoluteUri, WasSuccessfullyUploaded = result.GetRawResponse().Status == 201 };
        }

        public async Task<FileUploaded> UploadFileV2(string fileName, string tenantCode, string dataListName, string? relatedRecordFriendlyID, byte[] fileContents, string contentType)
        {
            // 2,048,000 bytes per staged block.
            int MAX_BLOCK_SIZE = 2048000;

            var blobPath = GetFullFilePath(fileName, tenantCode, dataListName, relatedRecordFriendlyID, DateTime.UtcNow);

            BlockBlobClient blob = new BlockBlobClient(_configuration.NoteFileAzureBlobStorageConnectionString, _configuration.NoteFileAttachmentAzureBlobContainerName, blobPath);
            List<string> blockIds = new List<string>();
            int blockIndex = 0;
            int contentProcessed = 0;
            var currentBlockSize = MAX_BLOCK_SIZE;

            // The loop runs until a block comes out shorter than the maximum: 5,000,000 bytes
            // stage 2,048,000, 2,048,000 and 904,000; an exact multiple or empty input ends with a
            // zero-length block.
            while (currentBlockSize == MAX_BLOCK_SIZE)
            {
                if(contentProcessed + currentBlockSize > fileContents.Length)
                {
                    currentBlockSize = fileContents.Length - contentProcessed;
                }

                byte[] nextBlock = new byte[currentBlockSize];
                Array.Copy(fileContents, contentProcessed, nextBlock, 0, currentBlockSize);

                // Base64 of the four-byte index gives every ID the same length, as Azure requires
                // for the block IDs of one blob.
                string blockID = Convert.ToBase64String(BitConverter.GetBytes(blockIndex));

                await blob.StageBlockAsync(blockID, new MemoryStream(nextBlock, true));

                blockIds.Add(blockID);

                contentProcessed += currentBlockSize;

                blockIndex++;
            }

            var metadata = new Dictionary<string, string> { { "OriginalFileName", fileName } };
            var uploadOptions = new BlobHttpHeaders { ContentType = contentType, CacheControl = "max-age=31536000" };
            var finalBlockListOptions = new CommitBlockListOptions() { HttpHeaders = uploadOptions, Metadata = metadata };

            // The committed list sets the blob's content in index order; staged blocks stay
            // invisible until this commit.
            var response = await blob.CommitBlockListAsync(blockIds, finalBlockListOptions);

            return new FileUploaded() { LocatedAtURL = blob.Uri.AbsoluteUri, WasSuccessfullyUploaded = response.GetRawResponse().Status == 201 };
        }
    }
}
