/*
 * Integration tests for AzureFileProvider and AzureFileRepository that check uploads, prefix
 * listing, streaming downloads, signed links, URL building and block uploads against the storage
 * emulator. xUnit builds a new instance for each test, so each test gets its own freshly named
 * container and never sees another test's blobs. Some tests create the container first to choose
 * its access level, and the others leave creating it to the upload call under test.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using PelleLix.Core.Configuration;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace PelleLix.FileStorage.Tests
{
    // Runs against Azurite on 127.0.0.1:10000, which test.sh starts.
    public class FileStorageTests
    {
        /// <summary>
        /// Positional record whose two parameters become the two properties the interface requires.
        /// </summary>
        private record Configuration(string NoteFileAzureBlobStorageConnectionString, string NoteFileAttachmentAzureBlobContainerName) : INoteFileConfiguration;

        private const string ConnectionString = "UseDevelopmentStorage=true";
        /// <summary>
        /// Format "N" gives 32 lowercase hex digits, and the leading "t" ensures the name starts
        /// with a letter, so the name suits a blob container.
        /// </summary>
        private readonly string _container = "t" + Guid.NewGuid().ToString("N");
        private readonly AzureFileProvider _provider;
        private readonly AzureFileRepository _repository;

        public FileStorageTests()
        {
            var configuration = new Configuration(ConnectionString, _container);
            _provider = new AzureFileProvider(configuration);
            _repository = new AzureFileRepository(configuration);
        }

        private BlobContainerClient Container => new BlobContainerClient(ConnectionString, _container);

        /// <summary>
        /// Passing no metadata hands UploadBlob a null dictionary.
        /// </summary>
        private Task<string> Upload(string name, string text, IDictionary<string, string>? metadata = null) =>
            _provider.UploadBlob(new MemoryStream(Encoding.UTF8.GetBytes(text)), _container, name, "text/plain", "max-age=60", metadata!);

        [Fact]
        public async Task UploadBlob_CreatesContainerAndStoresHeadersAndMetadata()
        {
            // The container is not created beforehand, so this also checks that UploadBlob creates
            // it.
            var url = await Upload("a.txt", "a", new Dictionary<string, string> { { "Owner", "acme" } });

            var blob = Container.GetBlobClient("a.txt");
            Assert.Equal(blob.Uri.AbsoluteUri, url);
            var properties = (await blob.GetPropertiesAsync()).Value;
            Assert.Equal(("text/plain", "max-age=60", "acme"), (properties.ContentType, properties.CacheControl, properties.Metadata["Owner"]));
        }

        [Fact]
        public async Task GetBlobs_ReturnsOnlyBlobsUnderPrefix()
        {
            await Upload("acme/a.txt", "a");
            await Upload("acme/b.txt", "b");
            await Upload("other/c.txt", "c");

            var blobs = await _provider.GetBlobs(_container, "acme/");

            // Order sorts the names, so the check does not depend on the listing order.
            Assert.Equal(new[] { "acme/a.txt", "acme/b.txt" }, blobs.Select(b => b.Name).Order());
        }

        [Fact]
        public async Task DownloadStreaming_ReturnsContentAndContentType()
        {
            await Upload("a.txt", "hello");

            var result = await _provider.DownloadStreaming(_container, "a.txt");

            Assert.Equal("text/plain", result.Details.ContentType);
            Assert.Equal("hello", await new StreamReader(result.Content).ReadToEndAsync());
        }

        [Fact]
        public async Task GetBlobUri_SignedUriReadsBlobInPrivateContainer()
        {
            // A newly created container allows no anonymous reads, so the plain HTTP GET succeeds
            // only if the returned URI carries its own authorization.
            await Container.CreateAsync();
            await Upload("a.txt", "secret");

            Assert.Equal("secret", await new HttpClient().GetStringAsync(_provider.GetBlobUri(_container, "a.txt")));
        }

        [Theory]
        [InlineData("contacts", "42", "acme/contacts/42/")]
        [InlineData("", null, "acme/")]
        public void GetFileURLFor_BuildsTenantListRecordPath(string dataListName, string? recordId, string path)
        {
            // The URL's timestamp is cut to whole seconds, so a call at 12:00:00.900 yields
            // 12:00:00, which is earlier than now; the one-second margin keeps such values in
            // range.
            var before = DateTime.UtcNow.AddSeconds(-1);
            var url = _repository.GetFileURLFor("a.pdf", "acme", dataListName, recordId);

            // Expects the container URI, the tenant/list/record path, a 14-digit UTC timestamp, a
            // hyphen and the file name; with an empty list name and no record the path is just
            // "acme/".
            var match = Regex.Match(url, "^" + Regex.Escape($"{Container.Uri.AbsoluteUri}/{path}") + @"(\d{14})-a\.pdf$");
            Assert.True(match.Success, url);
            Assert.InRange(DateTime.ParseExact(match.Groups[1].Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture), before, DateTime.UtcNow);
        }

        [Fact]
        public async Task GetFileURLFor_FindsFileUploadedAtAnEarlierSecond()
        {
            var uploaded = await _repository.UploadFile("a.pdf", "acme", "contacts", "42", new byte[] { 1 }, "application/pdf");
            // Waiting past one second makes a freshly stamped name differ from the uploaded one,
            // so equality shows GetFileURLFor finds the existing blob.
            await Task.Delay(1100);

            Assert.Equal(uploaded.LocatedAtURL, _repository.GetFileURLFor("a.pdf", "acme", "contacts", "42"));
        }

        [Fact]
        public async Task UploadFile_StoresBlobWithOriginalNameAndCacheControl()
        {
            var uploaded = await _repository.UploadFile("a.pdf", "acme", "contacts", "42", new byte[] { 1, 2 }, "application/pdf");

            Assert.True(uploaded.WasSuccessfullyUploaded);
            var properties = (await new BlobClient(new Uri(uploaded.LocatedAtURL)).GetPropertiesAsync()).Value;
            Assert.Equal(("a.pdf", "max-age=31536000"), (properties.Metadata["OriginalFileName"], properties.CacheControl));
        }

        [Theory]
        [InlineData(2 * 2048000 + 5)]
        [InlineData(2048000)]
        public async Task UploadFileV2_StoresFileInBlocksByteForByte(int size)
        {
            // Blob-level public access lets the credential-free BlobClient below download by URL
            // alone.
            await Container.CreateAsync(PublicAccessType.Blob);
            var contents = new byte[size];
            // Seeding with the size makes the random contents the same on every run.
            new Random(size).NextBytes(contents);

            var uploaded = await _repository.UploadFileV2("a.bin", "acme", "contacts", null, contents, "application/octet-stream");

            Assert.True(uploaded.WasSuccessfullyUploaded);
            Assert.Equal(contents, (await new BlobClient(new Uri(uploaded.LocatedAtURL)).DownloadContentAsync()).Value.Content.ToArray());
        }
    }
}
