/*
 * Tests TALDERAFileManager's storage of files in MongoDB GridFS (fs.files and fs.chunks). It
 * covers upload keyed by the file's SHA-512, encryption of the stored content, a migration entry
 * that records completion, download with decryption, and deletion. Each test writes a small .eml
 * with a random body into its own temp folder, so its hash is unique, and uses a fresh database.
 * Refused arguments are expected to come back as returned exceptions, not thrown ones.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GarnoNor.Config;
using GarnoNor.Manager;
using GarnoNor.Models.Data;
using MongoDB.Bson;
using MongoDB.Driver;
using SecureExchangesSDK.Helpers;
using Xunit;

namespace GarnoNor.Tests
{
    public class TALDERAFileManagerTests : TempFolder
    {
        private readonly BaseTALDERAConfig _instance = TestInstance.Create("Files");
        private readonly TALDERAFileManager _manager;
        private readonly string _source, _hash;

        public TALDERAFileManagerTests()
        {
            _manager = new TALDERAFileManager(_instance);
            _source = Path.Combine(Folder, "message.eml");
            File.WriteAllText(_source, "Subject: test\r\n\r\nbody " + Guid.NewGuid());
            _hash = CryptoHelper.GetSHA512OfFile(_source);
        }

        private async Task<string> Download()
        {
            string output = Path.Combine(Folder, "out.eml");
            // Downloads with the instance's DBKey, so text matching the source proves the upload
            // encrypted with that same key.
            Assert.Null(await _manager.DownloadFile(_hash, output, _instance.DBKey));
            return File.ReadAllText(output);
        }

        [Fact]
        public async Task A_file_is_uploaded_encrypted_downloaded_decrypted_and_deleted()
        {
            Assert.Null(_manager.UploadFileToDB(_source, _hash));
            // Uploading the same hash again succeeds and, per the count below, still leaves a
            // single fs.files document.
            Assert.Null(_manager.UploadFileToDB(_source, _hash));

            Assert.True(_manager.GetMigratingFile(_hash, out Exception error).MigrationComplete);
            fs_files stored = _manager.GetFs_Files(_hash, out error);
            Assert.True(stored.metadata.IsEncrypted);
            Assert.Equal("message.eml", stored.metadata.RealFileName);
            Assert.Equal(1, _manager.GetDataBase().GetCollection<fs_files>("fs.files").CountDocuments(FilterDefinition<fs_files>.Empty));
            Assert.Equal(File.ReadAllText(_source), await Download());

            // Deleting by the GridFS id removes the file and its chunks, as the empty lookup and
            // zero chunk count show.
            Assert.Null(_manager.DeleteIncompleteFile(stored.Id));
            Assert.Null(_manager.GetFs_Files(_hash, out error));
            Assert.Equal(0, _manager.GetDataBase().GetCollection<BsonDocument>("fs.chunks").CountDocuments(FilterDefinition<BsonDocument>.Empty));
        }

        [Fact]
        public async Task An_upload_whose_tracking_entry_is_incomplete_is_stored_again()
        {
            // A tracking entry without MigrationComplete stands for an upload that stopped part
            // way.
            Assert.Null(_manager.AddMigratingFile(new MigratingFileDBObj { FileHash = _hash, FileName = "message.eml" }));
            // Content is stored under a random 32-byte key, so it cannot be decrypted with DBKey.
            Assert.Null(await _manager.StoreFile(_source, CryptoHelper.GenerateSecureRandomByteArray(32)));

            // The incomplete entry must not count as done: the file is stored again, after which
            // the download with DBKey succeeds.
            Assert.Null(_manager.UploadFileToDB(_source, _hash));

            Assert.True(_manager.GetMigratingFile(_hash, out _).MigrationComplete);
            Assert.Equal(File.ReadAllText(_source), await Download());
        }

        [Fact]
        public async Task Refused_arguments_return_an_error()
        {
            Assert.IsType<ArgumentException>(_manager.DeleteIncompleteFile(ObjectId.Empty));
            Assert.IsType<ArgumentException>(await _manager.StoreFile(_source, new byte[0]));
            // A missing source file yields an error with exactly this message.
            Assert.Equal("File does not exist.", (await _manager.StoreFile(_source + ".missing", _instance.DBKey)).Message);
            Assert.IsType<ArgumentException>(await _manager.DownloadFile(_hash, "", _instance.DBKey));
            Assert.IsType<ArgumentNullException>(_manager.AddMigratingFile(null));
            // A null hash returns null and reports ArgumentNullException through the out
            // parameter.
            Assert.Null(_manager.GetFs_Files(null, out Exception error));
            Assert.IsType<ArgumentNullException>(error);
        }
    }
}
