/*
 * Stores files in MongoDB GridFS encrypted and reads them back, keyed by a SHA-512 file hash used
 * as the GridFS filename. A MigratingFiles collection tracks, per hash, whether an upload
 * finished. UploadFileToDB drives a migration: it records a MigratingFiles entry with the flag
 * false before uploading, removes any leftover fs.files document and its chunks when resuming an
 * entry still false, calls StoreFile, then sets the flag true. StoreFile encrypts with a fresh
 * 16-byte IV kept in the GridFS metadata, and DownloadFile reads that IV back to decrypt. Each
 * database step returns its last exception after up to three attempts spaced by 500 ms waits.
 */
using MongoDB.Bson.Serialization;
using MongoDB.Driver.GridFS;
using Newtonsoft.Json;
using SecureExchangesSDK.Helpers;
using GarnoNor.Models;
using GarnoNor.Models.Contract;
using GarnoNor.Models.Data;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;
using MongoDB.Driver;
using MongoDB.Bson;

namespace GarnoNor.Manager
{
    public class TALDERAFileManager : BaseTALDERAManager
    {
        /// <summary>
        /// Static flag so the fs_files class map is registered only once per process; the driver
        /// rejects registering the same type twice, so the registration is only tried, as two
        /// managers built at once may both reach it.
        /// </summary>
        private static bool _classMapIsRegistered = false;
        /// <summary>
        /// fs.files and fs.chunks are the collections GridFS uses for its default bucket, which is
        /// why DeleteIncompleteFile can remove an upload by deleting from them directly.
        /// </summary>
        const string _FSFilesTableName = "fs.files";
        const string _FSChunksTableName = "fs.chunks";
        const string _migratingFileTableName = "MigratingFiles";
        const int _nbAttempts = 3;
        /// <summary>
        /// Built once per manager over the default-read-preference database and used by StoreFile
        /// for uploads.
        /// </summary>
        private readonly IGridFSBucket _gridFSBucket;

        public TALDERAFileManager(ISESARMongoDB instance) :base(instance)
        {
            if (!_classMapIsRegistered)
            {
                BsonClassMap.TryRegisterClassMap<fs_files>(cm =>
                {
                    cm.AutoMap();
                });
                _classMapIsRegistered = true;
            }
            _gridFSBucket = new GridFSBucket(GetDataBase(_defaultReadPref));
        }


        /// <summary>
        /// Method to get fs_files entry with the hash of file
        /// </summary>
        /// <param name="fileHash">hash of file</param>
        /// <param name="occuredEx">excetpiion</param>
        /// <returns>the fs_files returned</returns>
        public fs_files GetFs_Files(string fileHash, out Exception occuredEx)
        {
            if (string.IsNullOrEmpty(fileHash))
            {
                occuredEx = new ArgumentNullException(nameof(fileHash), "File hash must not be null or empty.");
                return null;
            }

            fs_files returnedValue = null;
            int attempt = 0;
            occuredEx = null;
            do
            {
                try
                {
                    var database = GetDataBase(_defaultReadPref);
                    // StoreFile uploads with the hash as the GridFS filename, so matching on
                    // filename finds that upload; if several documents share the hash,
                    // FirstOrDefault returns one of them.
                    var filter = Builders<fs_files>.Filter.Eq(x => x.filename, fileHash);
                    returnedValue = database.GetCollection<fs_files>(_FSFilesTableName).Find(filter).FirstOrDefault();

                    occuredEx = null;
                }
                catch (Exception e)
                {
                    occuredEx = e;
                }
                finally 
                {
                    if(occuredEx != null)
                        Task.Delay(500).Wait();
                    attempt++;
                }
              
            }while(occuredEx != null && attempt < _nbAttempts);
            

            // Three outcomes: a document with null occuredEx, null with null occuredEx when no
            // upload has this hash, and null with occuredEx set after three failed attempts;
            // callers must check occuredEx before treating null as absent.
            return returnedValue;
        }

        /// <summary>
        /// Method to store file in DB that is unencrypted
        /// </summary>
        /// <param name="unencryptedFilePath">unencrypted file</param>
        /// <param name="fileHash">fileHash</param>
        /// <returns>exception</returns>
        public Exception UploadFileToDB(string unencryptedFilePath, string fileHash)
        {
            try
            {
                // A lookup failure is returned, so a file already partly moved is never taken for a
                // new one.
                var migratingFile = GetMigratingFile(fileHash, out Exception ex);
                // Throwing sends every failure to the single catch at the end, so the caller
                // receives it as the return value.
                if (ex != null)
                    throw ex;

                // Three cases. No entry means a fresh migration. An entry with MigrationComplete
                // false means an earlier run stopped between recording and finishing. An entry
                // already true skips straight to returning null.
                if (migratingFile == null)
                {
                    // new file to migrate
                    var filename = Path.GetFileName(unencryptedFilePath);
                    
                    //create migratingFile Entry and persist it
                    migratingFile = new MigratingFileDBObj
                    {
                        FileHash = fileHash,
                        FileName = filename,
                        MigrationComplete = false
                    };
                    // The entry is persisted before the upload, so if the upload or the process
                    // fails afterwards the false flag remains and the next call takes the recovery
                    // branch.
                    ex = AddMigratingFile(migratingFile);
                    if (ex != null)
                        throw ex;

                    //just put all file with dbKey
                    ex = StoreFile(unencryptedFilePath, _instance.DBKey).Result;
                    // StoreFile is called without the hash, so it computes the SHA-512 of the file
                    // itself for the GridFS filename; .Result blocks until the upload and any
                    // retry waits end.
                    if (ex != null)
                        throw ex;


                }
                else if (!migratingFile.MigrationComplete)
                {
                    // recover migrating interupted
                    // recover incomplete file migration

                    //get ObjectId of file with hash
                    fs_files file = GetFs_Files(fileHash, out ex);
                    if (ex != null)
                        throw ex;

                    // The leftover upload is removed before storing again, because StoreFile
                    // returns without uploading when a document with its hash already exists.
                    if (file != null)
                    {
                        ex = DeleteIncompleteFile(file.Id);
                        if (ex != null)
                            throw ex;
                    }

                    ex = StoreFile(unencryptedFilePath, _instance.DBKey).Result;
                    if (ex != null)
                        throw ex;
                }

                // True on both branches above, since the flag was false there; for an entry
                // already complete nothing is written and ex is still null.
                if (!migratingFile.MigrationComplete)
                {
                    // finalize file migration (completeness flag)
                    ex = SetMigrationCompleteOfMigratingFile(fileHash, true);
                    if (ex != null)
                        throw ex;
                }

                // Every non-null ex was thrown earlier, so this always returns null.
                return ex;
            }
            catch (Exception ex)
            {
                return ex;
            }

        }


        /// <summary>
        /// Method to delete incomplete fileId in database
        /// </summary>
        /// <param name="fileId">id of the file</param>
        /// <returns>exception</returns>
        public Exception DeleteIncompleteFile(ObjectId fileId)
        {
            if (fileId == ObjectId.Empty)
                return new ArgumentException("File ID must not be empty.");


            int attempt = 0;
            Exception occuredEx = null;
            do
            {
                try
                {
                    var database = GetDataBase(_defaultReadPref);
                    var filter = Builders<fs_files>.Filter.Eq(x => x.Id, fileId);
                    // The metadata document is deleted before its chunks. A retry runs both
                    // deletes again, and a DeleteMany that matches nothing deletes zero documents,
                    // so repeating after a partial success does no harm.
                    database.GetCollection< fs_files>(_FSFilesTableName).DeleteMany(filter);

                    var filterChunks = Builders<fs_chunk>.Filter.Eq(x => x.files_id, fileId);
                    database.GetCollection<fs_chunk>(_FSChunksTableName).DeleteMany(filterChunks);

                    occuredEx = null;
                }
                catch (Exception e)
                {
                    occuredEx = e;
                }
                finally 
                {
                    if( occuredEx != null) 
                        Task.Delay(500).Wait();
                    attempt++;
                }
                
            } while (occuredEx != null && attempt < _nbAttempts);

         
            return occuredEx;
        }

        /// <summary>
        /// Method to store file
        /// </summary>
        /// <param name="filePath">path of the file</param>
        /// <param name="key">Key to encrypt file</param>
        /// <returns>exception</returns>
        public async Task<Exception> StoreFile(string filePath, byte[] key, string fileHash = null)
        {
            Exception occuredEx = null;
            int attempts = 0;
            // Generated once per call and reused on every retry, so the IV written into the
            // metadata always belongs to the ciphertext uploaded with it.
            var iv = CryptoHelper.GenerateSecureRandomByteArray(16);

            if (key == null || !key.Any())
                return new ArgumentException("File key must not be empty.");
            if (string.IsNullOrEmpty(filePath))
                return new ArgumentException("File path must not be empty.");
            if (!File.Exists(filePath))
                return new Exception("File does not exist.");

            // Without a caller-supplied hash, the SHA-512 of the file content becomes the GridFS
            // filename.
            if(string.IsNullOrEmpty(fileHash))
                fileHash = CryptoHelper.GetSHA512OfFile(filePath);

            // A lookup error ends the call without uploading, and a hash already stored returns
            // null, so existing content is not uploaded again.
            var existsFsFile = GetFs_Files(fileHash, out occuredEx);
            if (occuredEx != null)
                return occuredEx;

            if (existsFsFile != null)
                return null;


            do
            {
                try
                {
                    var filename = Path.GetFileName(filePath);
                    // IsEncrypted and IV travel in the GridFS metadata; DownloadFile reads
                    // file.metadata.IV from there to decrypt.
                    var metadata = new Metadata
                    {
                        RealFileName = filename,
                        IsEncrypted = true,
                        IV = iv
                    };
                    var options = new GridFSUploadOptions
                    {
                        Metadata = metadata.ToBsonDocument()
                    };

                    // The whole file is encrypted into memory before upload, so memory use grows
                    // with file size; each retry reopens and re-encrypts from the start.
                    using (var unencryptedFileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    using (var encryptedStream = new MemoryStream())
                    {
                        CryptoHelper.EncryptStream(unencryptedFileStream, encryptedStream, key, iv);
                        // Rewinds the buffer just written; otherwise UploadFromStream would read
                        // from its end and upload no bytes.
                        encryptedStream.Position = 0;
                        _gridFSBucket.UploadFromStream(fileHash, encryptedStream, options);
                    }



                    occuredEx = null;

                }
                catch (Exception e)
                {
                    occuredEx = e;
                }
                finally 
                {
                    // Awaited rather than blocking, unlike the waits in the synchronous methods of
                    // this class.
                    if(occuredEx != null)
                        await Task.Delay(500);
                    attempts++;
                }
                
            } while (occuredEx != null && attempts < _nbAttempts);



            return occuredEx;
        }



        /// <summary>
        /// Method to download a file in outputpath, decrypt file with key 
        /// </summary>
        /// <param name="fileHash">file hash</param>
        /// <param name="outputPath">output path</param>
        /// <param name="key">byte key to decrypt file</param>
        /// <returns>exception</returns>
        public async Task<Exception> DownloadFile(string fileHash, string outputPath, byte[] key)
        {
            Exception occuredEx = null;
            int attempts = 0;
            // Arguments are checked before any database access, and failures are returned, not
            // thrown.
            if (key == null || !key.Any())
                return new ArgumentException("File key must not be empty.");
            if (string.IsNullOrEmpty(outputPath))
                return new ArgumentException("Output path must not be empty.");
            if (string.IsNullOrEmpty(fileHash))
                return new ArgumentException("File hash must not be empty.");

            do
            {
                try
                {

                    // Fetched for its metadata IV; no file with this hash is returned at once,
                    // before the output file is created.
                    var file = GetFs_Files(fileHash, out occuredEx);

                    // Lookup errors are rethrown into this loop's catch, so they count toward the
                    // attempts.
                    if (occuredEx != null)
                        throw occuredEx;
                    // A missing file returns at once, before any output file is created; the
                    // finally still runs but, with occuredEx null, adds no delay.
                    if (file == null)
                        return new GridFSFileNotFoundException(fileHash, -1);

                    // A bucket is built per attempt rather than reusing _gridFSBucket; both read
                    // the same default-read-preference database.
                    var gridFSBucket = new GridFSBucket(GetDataBase(_defaultReadPref));
                   

                    // FileMode.Create creates or truncates the output file on each attempt, so a
                    // retry starts from an empty file instead of appending to a partial one.
                    using (var unencryptedFileStream = new FileStream(Path.GetFullPath(outputPath), FileMode.Create, FileAccess.Write))
                    using (var encryptedStream = new MemoryStream())
                    {
                        // The bytes of the same upload whose IV is used below.
                        gridFSBucket.DownloadToStream(file.Id, encryptedStream);
                        encryptedStream.Position = 0;
                        // The key must be the one StoreFile encrypted with; any exception from
                        // decryption is caught and retried like a database error.
                        CryptoHelper.DecryptStream(encryptedStream, unencryptedFileStream, key, file.metadata.IV);
                    }

                    occuredEx = null;
                }
                catch (Exception e)
                {
                    occuredEx = e;
                }
                finally 
                {
                    if(occuredEx != null) 
                        await Task.Delay(500);
                    attempts++;
                }
                
            } while (occuredEx != null && attempts < _nbAttempts);

            return occuredEx;
        }


      

        /// <summary>
        /// Method to associate in DB migrating file
        /// </summary>
        /// <param name="file">file to store</param>
        /// <returns>exception</returns>
        public Exception AddMigratingFile(MigratingFileDBObj file)
        {
            if (file == null)
                return new ArgumentNullException("Migrating file must not be null.");


            int attempts = 0;
            Exception occuredEx = null;
            do
            {
                try
                {
                    var migratingFileCollections = GetDataBase(_defaultReadPref).GetCollection<MigratingFileDBObj>(_migratingFileTableName);
                    // Each attempt inserts the same object; entries are later found by FileHash in
                    // GetMigratingFile and SetMigrationCompleteOfMigratingFile.
                    migratingFileCollections.InsertOne(file);

                    occuredEx = null;
                }
                catch (Exception ex) 
                {
                    occuredEx = ex;
                }
                finally 
                {
                    if(occuredEx != null)
                        Task.Delay(500).Wait();
                    attempts++;
                }

            } while (occuredEx != null && attempts < _nbAttempts);

            return occuredEx;

        }

        /// <summary>
        /// Method to set validation of migrating file 
        /// </summary>
        /// <param name="fileHash">file hash</param>
        /// <returns>exception</returns>
        public Exception SetMigrationCompleteOfMigratingFile(string fileHash, bool migrationStatus)
        {
            if (string.IsNullOrEmpty(fileHash))
                return new ArgumentNullException(nameof(fileHash), "file hash must not be null or empty.");


            int attempts = 0;

            Exception occuredEx = null;

            do
            {
                try
                {
                    var database = GetDataBase(_defaultReadPref);
                    var filter = Builders<MigratingFileDBObj>.Filter.Eq(x => x.FileHash, fileHash);
                    var update = Builders<MigratingFileDBObj>.Update.Set(x => x.MigrationComplete, migrationStatus);
                    // UpdateOne sets the flag on the first entry with this hash; a hash with no
                    // entry matches nothing and the method still returns null.
                    database.GetCollection<MigratingFileDBObj>(_migratingFileTableName).UpdateOne(filter, update);

                    occuredEx = null;
                }
                catch (Exception ex) 
                {
                    occuredEx = ex;
                }
                finally 
                {
                    if(occuredEx != null)
                        Task.Delay(500).Wait();
                    attempts++;
                }
                
            } while (occuredEx != null && attempts < _nbAttempts);

            return occuredEx;
        }

        /// <summary>
        /// Method to get migrating file
        /// </summary>
        /// <param name="fileHash">file hash of fileId</param>
        public MigratingFileDBObj GetMigratingFile(string fileHash, out Exception occuredEx)
        {
            if (string.IsNullOrEmpty(fileHash))
            {
                occuredEx = new ArgumentException("File hash must not be null or empty.");
                return null;
            }

            int attempts = 0;
            MigratingFileDBObj returnedValue = null;
            occuredEx = null;
            do
            {
                try
                {
                    var database = GetDataBase(_defaultReadPref);
                    var filter = Builders<MigratingFileDBObj>.Filter.Eq(x => x.FileHash, fileHash);
                    // A null result with null occuredEx means no migration was ever recorded,
                    // which UploadFileToDB treats as a new file; with occuredEx set, null means
                    // the lookup failed.
                    returnedValue = database.GetCollection<MigratingFileDBObj>(_migratingFileTableName).Find(filter).FirstOrDefault();

                    occuredEx = null;
                }
                catch (Exception ex) 
                {
                    occuredEx = ex;
                }
                finally 
                {
                    if(occuredEx != null)
                        Task.Delay(500).Wait();

                    attempts++;
                    
                }

            } while (occuredEx != null && attempts < _nbAttempts);
            
            return returnedValue;
        }
    }
}
