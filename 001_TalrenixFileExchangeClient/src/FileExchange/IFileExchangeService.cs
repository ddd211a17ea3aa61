/*
 * Contract for the document-exchange operations: search, upload, metadata lookup, download, status
 * change and alias listing, each returning a Task; WebReqFileExchangeService implements it.
 */
using Talrenix.FileExchangeClient.FileExchange.Model;

namespace Talrenix.FileExchangeClient.FileExchange
{
    public interface IFileExchangeService
    {
        Task<IEnumerable<Document>> SearchDocumentsAsync(
            string? partner = null,
            string? status = null,
            long? sentAfter = null,
            string? dataStream = null);

        Task<Document> SendDocumentAsync(
            byte[] fileContents,
            string receiver,
            string sender,
            string? dataStream = null,
            string? filename = null);

        Task<Document> GetDocumentMetaData(
            string id,
            string partner);

        Task<DocumentFile> DownloadFile(string id);

        /// <summary>
        /// The Boolean tells whether the service accepted the status change; filename and
        /// attachment are optional extras sent along with it.
        /// </summary>
        Task<Boolean> ChangeDocumentStatus(
            string id,
            string partner,
            string status,
            string? filename = null,
            byte[]? attachment = null);

        Task<IEnumerable<string?>> GetAliasesForPartner(
            string partner,
            string type
            );
    }
}
