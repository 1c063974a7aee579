/*
 * Contract for storing tenant files and building their URLs. Callers identify a file by its name,
 * tenant, data list and an optional related record id. Both upload variants report the stored
 * location and success.
 */
using PelleLix.Core.Domain.Events;
using System.Threading.Tasks;

namespace PelleLix.Core.Domain
{
    public interface IFileRepository
    {
        string GetFileURLFor(string fileName, string tenantCode, string dataListName, string? relatedRecordFriendlyID);

        Task<FileUploaded> UploadFile(string fileName, string tenantCode, string dataListName, string? relatedRecordFriendlyID, byte[] contentBytes, string contentType);

        Task<FileUploaded> UploadFileV2(string fileName, string tenantCode, string dataListName, string? relatedRecordFriendlyID, byte[] fileContents, string contentType);
    }
}
