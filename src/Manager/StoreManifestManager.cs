using Newtonsoft.Json;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Entity;
using SecureExchangesSDK.Models.Messenging;
using SecureExchangesSDK.Models.Transport;
using GarnoNor.Models.Contract;
using GarnoNor.Models.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GarnoNor.Manager
{
    /// <summary>
    /// Class that will handle all the interactions between Storing Manifests and persistence layer.
    /// </summary>
    public class StoreManifestManager : BaseTALDERAManager
    {
        #region Members

        /// <summary>
        /// Table name under which the store manifests are saved.
        /// </summary>
        private const string StoreManifestTableName = "StoreManifest";

        /// <summary>
        /// Max attempts that can be performed when something wrong occurred in MongoDB
        /// </summary>
        private const int _nbMaxAttempts = 3;

        /// <summary>
        /// List of the indexes that need to be set inside the tables involved
        /// </summary>
        private readonly List<string> Indexes = new List<string> {
            /*StoreManifest FilesMetaData*/
            "StoreManifest.FilesMetaData.RealFileName",

            /*Store Manifest Recipient Info*/
            "StoreManifest.OriginalRecipientInfo.Subject",

            /*Store Manifest TrackingRecipientList*/
            "StoreManifest.TrackingRecipientList.TrackingID" 
        };

        #endregion Members

        #region Constructor

        /// <inheritdoc cref="BaseTALDERAManager()"/>
        public StoreManifestManager(ISESARMongoDB instance) : base(instance) { }

        #endregion Constructor

        #region methods

        /// <summary>
        /// Will save the store manifest in the storage part.
        /// </summary>
        /// <param name="storeManifest">The store manifest that needs to be saved.</param>
        /// <param name="body">The encrypted body.</param>
        /// <param name="bodyIV">The IV (vector initialisation) used to encrypt the body.</param>
        /// <param name="storeHash">The hash of the store manifest.</param>
        /// <returns>An exception in case of an occurred error; otherwise null</returns>
        public Exception SaveStoreManifest(StoreManifest storeManifest, byte[] body, byte[] bodyIV, string storeHash = null)
        {
            // Validation failures are returned, not thrown, so callers must always check the
            // result; nothing is written when any check fails.
            if (storeManifest == null)
            {
                return new ArgumentNullException("Store manifest must not be null.");
            }

            // An empty array is rejected like null, even though the message only mentions null.
            if (body == null || !body.Any())
            {
                return new ArgumentNullException("Body must not be null.");
            }

            if (bodyIV == null || !bodyIV.Any())
            {
                return new ArgumentNullException("Body IV must not be null.");
            }

            // When no hash is supplied it is derived as the SHA-512 of the manifest's JSON form,
            // so the same manifest content always yields the same hash for later lookup by hash.
            if (string.IsNullOrEmpty(storeHash))
            {
                storeHash = CryptoHelper.GetSHA512HashOfString(JsonConvert.SerializeObject(storeManifest));
            }

            // Holds the last failure; null after the loop means the insert succeeded on some
            // attempt.
            Exception exOccured = null;
            int nbAttempts = 0;

            // This outer try catches failures while building the record, such as a null
            // OriginalRecipientInfo, and those failures are not retried.
            try
            {
                // CreateDate is copied from the recipient info so that date-range queries can
                // filter on a top-level field.
                StoreManifestDBObj smObj = new StoreManifestDBObj
                {
                    StoreManifest = storeManifest,
                    Body = body,
                    BodyIV = bodyIV,
                    CreateDate = storeManifest.OriginalRecipientInfo.CreateOn,
                    StoreHash = storeHash
                };

                // Up to three insert attempts with a 500 ms blocking pause after each failure,
                // including the last one. When every attempt fails, the caller waits about 1.5 s
                // and gets the third exception.
                do
                {
                    try
                    {
                        IMongoDatabase database = this.GetDataBase();
                        IMongoCollection<StoreManifestDBObj> storeManifestTable = database.GetCollection<StoreManifestDBObj>(StoreManifestTableName);
                        // The insert is not idempotent, so a retry after a failure that happened
                        // once the write had reached the server could store a duplicate record.
                        storeManifestTable.InsertOne(smObj);
                        exOccured = null;
                    }
                    catch (Exception ex)
                    {
                        exOccured = ex;
                    }
                    finally
                    {
                        if (exOccured != null)
                        {
                            // The delay blocks the calling thread.
                            Task.Delay(500).Wait();
                        }

                        // Counted in finally so that every attempt counts, successful or not.
                        nbAttempts++;
                    }
                } while (exOccured != null && nbAttempts < _nbMaxAttempts);
            }
            catch (Exception ex)
            {
                exOccured = ex;
            }

            return exOccured;
        }

        /// <summary>
        /// Will permit to find the store manifest between specific date.
        /// </summary>
        /// <param name="startDate">The start date</param>
        /// <param name="endDate">The end date</param>
        /// <returns>The store manifest within the specified date if exists (otherwise null).</returns>
        public List<StoreManifestDBObj> GetStoreManifestsByCreateDate(DateTime startDate, DateTime endDate, out Exception exOccured)
        {
            // MinValue and MaxValue are treated as unset dates and rejected. The order of the two
            // dates is not checked, so a start after the end simply matches nothing.
            if(startDate == DateTime.MinValue || startDate == DateTime.MaxValue 
                || endDate == DateTime.MinValue || endDate == DateTime.MaxValue)
            {
                exOccured = new ArgumentException("Date is invalid.");
                return null;
            }

            // Starting from an empty list means exhausted retries end up returning null, the same
            // result as finding no records.
            List<StoreManifestDBObj> retVal = new List<StoreManifestDBObj>();
            int nbAttempts = 0;
            exOccured = null;

            do
            {
                try
                {
                    IMongoDatabase database = GetDataBase();

                    // The range is half-open, [start, end): a record created exactly at endDate is
                    // excluded, so consecutive windows never count one record twice.
                    var storeManifestFilter = Builders<StoreManifestDBObj>.Filter.Gte(x => x.CreateDate, startDate)
                            & Builders<StoreManifestDBObj>.Filter.Lt(x => x.CreateDate, endDate);

                    retVal = database.GetCollection<StoreManifestDBObj>(StoreManifestTableName)
                                                                        .Find(storeManifestFilter)
                                                                        .ToList();
                    // Clearing the error after success means a failure from an earlier attempt is
                    // not reported.
                    exOccured = null;
                }
                catch (Exception ex)
                {
                    exOccured = ex;
                }
                finally
                {
                    if (exOccured != null)
                    {
                        Task.Delay(500).Wait();
                    }

                    nbAttempts++;
                }
            } while (exOccured != null && nbAttempts < _nbMaxAttempts);

            // An empty result becomes null, so callers cannot tell "no match" from "query failed"
            // without checking exOccured.
            return retVal.Any() ? retVal : null;
        }

        /// <summary>
        /// Will permit to find the manifests based on multiple fields.
        /// </summary>
        /// <param name="searchInput">The value that needs to be searched through db</param>
        /// <param name="startDate">The start date</param>
        /// <param name="endDate">The end date</param>
        /// <param name="exOccured">The exception that occurred during the search if any</param>
        /// <returns>A list of the manifests that match the searchInput argument; otherwise null.</returns>
        public List<StoreManifestDBObj> GetManifestsByMultipleFields(string searchInput, DateTime startDate, DateTime endDate, out Exception exOccured)
        {
            exOccured = null;

            // Only null is rejected; an empty string passes through, and an empty regex matches
            // every subject in the date range.
            if (searchInput == null)
            {
                exOccured = new ArgumentException("This parameter is not supposed to be null.");
                return null;
            }

            if (startDate == DateTime.MinValue || startDate == DateTime.MaxValue || endDate == DateTime.MinValue || endDate == DateTime.MaxValue)
            {
                exOccured = new ArgumentException("Date is invalid.");
                return null;
            }

            // The input is lowercased once here so it can be compared against the lowercased
            // contact, email, hash and file name values below.
            searchInput = searchInput.ToLower();
            List<StoreManifestDBObj> retVal = new List<StoreManifestDBObj>();
            int nbAttempts = 0;

            do
            {
                try
                {
                    IMongoDatabase database = GetDataBase();
                    // A record matches when any one of the five field tests holds and it also
                    // falls inside the same half-open date range.
                    var storeManifestFilter = Builders<StoreManifestDBObj>.Filter.And(
                        Builders<StoreManifestDBObj>.Filter.Or(
                            Builders<StoreManifestDBObj>.Filter.Regex(x => x.StoreManifest.OriginalRecipientInfo.Subject, new BsonRegularExpression(searchInput, "i")),
                            Builders<StoreManifestDBObj>.Filter.Where(x => x.StoreManifest.OriginalRecipientInfo.ContactInfo.ToLower().Equals(searchInput)),
                            Builders<StoreManifestDBObj>.Filter.ElemMatch(x => x.StoreManifest.Recipients, x => x.Email.ToLower().Equals(searchInput)),
                            Builders<StoreManifestDBObj>.Filter.ElemMatch(x => x.StoreManifest.FilesMetaData, x => x.FileHash.ToLower().Equals(searchInput)),
                            Builders<StoreManifestDBObj>.Filter.ElemMatch(x => x.StoreManifest.FilesMetaData, x => x.RealFileName.ToLower().Equals(searchInput))),
                        Builders<StoreManifestDBObj>.Filter.Gte(x => x.CreateDate, startDate),
                        Builders<StoreManifestDBObj>.Filter.Lt(x => x.CreateDate, endDate));

                    retVal = database.GetCollection<StoreManifestDBObj>(StoreManifestTableName)
                                                                        .Find(storeManifestFilter)
                                                                        .ToList();
                    exOccured = null;
                }
                catch (Exception ex)
                {
                    exOccured = ex;
                }
                finally
                {
                    if (exOccured != null)
                    {
                        Task.Delay(500).Wait();
                    }

                    nbAttempts++;
                }
            } while (exOccured != null && nbAttempts < _nbMaxAttempts);

            return retVal.Any() ? retVal : null;
        }

        /// <summary>
        /// Will permit to retrieve the store manifest by store hash.
        /// </summary>
        /// <param name="hash">The hash of the store process</param>
        /// <returns>The store manifest if found; otherwise null.</returns>
        public StoreManifestDBObj GetStoreManifestByHash(string hash, out Exception exOccured)
        {
            // The hash must be the same string stored at save time, either the caller's value or
            // the SHA-512 derived there.
            if (string.IsNullOrEmpty(hash))
            {
                exOccured = new ArgumentException("Store hash must not be null or empty.");
                return null;
            }

            StoreManifestDBObj retVal = null;
            int nbAttempts = 0;
            exOccured = null;

            do
            {
                try
                {
                    IMongoDatabase database = GetDataBase();
                    FilterDefinition<StoreManifestDBObj> filter = Builders<StoreManifestDBObj>.Filter.Eq(x => x.StoreHash, hash);
                    // Only the first match is returned; nothing here enforces that hashes are
                    // unique.
                    retVal = database.GetCollection<StoreManifestDBObj>(StoreManifestTableName).Find(filter).FirstOrDefault();
                    exOccured = null;
                }
                catch (Exception ex)
                {
                    exOccured = ex;
                }
                finally
                {
                    if (exOccured != null)
                    {
                        Task.Delay(500).Wait();
                    }

                    nbAttempts++;
                }
            } while (exOccured != null && nbAttempts < _nbMaxAttempts);

            return retVal;
        }

        /// <summary>
        /// Will permit to retrieve the store manifest by tracking id/del ref
        /// </summary>
        /// <param name="trackingId">The tracking id first option to use</param>
        /// <param name="delRef">The delivery ref to use if first option was invalid</param>
        /// <param name="ex">The exception that occurred during the operation.</param>
        /// <returns>The store manifest that matches the tracking id or del ref; otherwise null.</returns>
        public StoreManifestDBObj GetStoreManifestByTrackingIdOrDelRef(Guid trackingId, Guid delRef, out Exception ex)
        {
            // Tracking ID is tried first. The delivery reference, when one is given, is used only
            // when that lookup returns null, whether it found nothing, failed after retries, or got
            // an empty Guid.
            ex = null;
            StoreManifestDBObj retVal = GetStoreManifestByTrackingID(trackingId, out ex);

            if (retVal == null && delRef != Guid.Empty)
            {
                Exception trackingEx = ex;
                retVal = GetStoreManifestByDelRef(delRef, out ex);

                // A database error of the tracking-ID lookup is kept when the fallback finds
                // nothing either.
                if (retVal == null && ex == null && !(trackingEx is ArgumentException))
                    ex = trackingEx;
            }
            return retVal;
        }

        /// <summary>
        /// Will permit to retrieve the store manifest by tracking id.
        /// </summary>
        /// <param name="trackingID">The tracking ID which needs to be used to determine the target store manifest.</param>
        /// <returns>The store manifest if found; otherwise null.</returns>
        public StoreManifestDBObj GetStoreManifestByTrackingID(Guid trackingID, out Exception exOccured)
        {
            if (trackingID == Guid.Empty)
            {
                exOccured = new ArgumentException("Tracking ID must not be empty.");
                return null;
            }

            StoreManifestDBObj retVal = null;
            int nbAttempts = 0;
            exOccured = null;

            do
            {
                try
                {
                    IMongoDatabase database = this.GetDataBase();

                    // The ID is matched in two places: as a Guid in TrackingRecipientList, and as
                    // its string form in Recipients. The string form is Guid.ToString() "D"
                    // format, lowercase with hyphens, so a string stored in another format or case
                    // will not match.
                    var filterTrackingList = Builders<StoreManifestDBObj>.Filter.ElemMatch(
                        x => x.StoreManifest.TrackingRecipientList, x => x.TrackingID == trackingID)
                        | Builders<StoreManifestDBObj>.Filter.ElemMatch(x => x.StoreManifest.Recipients, x => x.TrackingID == trackingID.ToString());

                    retVal = database.GetCollection<StoreManifestDBObj>(StoreManifestTableName)
                                                                .Find(filterTrackingList)
                                                                .FirstOrDefault();
                    exOccured = null;
                }
                catch (Exception ex)
                {
                    exOccured = ex;
                }
                finally
                {
                    if (exOccured != null)
                    {
                        Task.Delay(500).Wait();
                    }

                    nbAttempts++;
                }
            } while (exOccured != null && nbAttempts < _nbMaxAttempts);

            return retVal;
        }

        /// <summary>
        /// Will permit to retrieve the store manifest by del ref.
        /// </summary>
        /// <param name="delRef">The del ref which needs to be used to determine the target store manifest.</param>
        /// <returns>The store manifest if found; otherwise null.</returns>
        public StoreManifestDBObj GetStoreManifestByDelRef(Guid delRef, out Exception exOccured)
        {
            if (delRef == Guid.Empty)
            {
                exOccured = new ArgumentException("Del ref must not be empty.");
                return null;
            }

            StoreManifestDBObj retVal = null;
            int nbAttempts = 0;
            exOccured = null;

            do
            {
                try
                {
                    IMongoDatabase database = this.GetDataBase();

                    // The delivery reference is compared as a string in Guid "D" format, lowercase
                    // with hyphens.
                    var delRefFilter = Builders<StoreManifestDBObj>.Filter.ElemMatch(x => x.StoreManifest.Recipients, x => x.DelRef == delRef.ToString());

                    retVal = database.GetCollection<StoreManifestDBObj>(StoreManifestTableName)
                                                                .Find(delRefFilter)
                                                                .FirstOrDefault();
                    exOccured = null;
                }
                catch (Exception ex)
                {
                    exOccured = ex;
                }
                finally
                {
                    if (exOccured != null)
                    {
                        Task.Delay(500).Wait();
                    }

                    nbAttempts++;
                }
            } while (exOccured != null && nbAttempts < _nbMaxAttempts);

            return retVal;
        }

        /// <summary>
        /// Will permit to create the default indexes in the database if not already created.
        /// </summary>
        public Exception CreateDefaultIndexes()
        {
            Exception retVal = null;
            int nbAttempts = 0;

            do
            {
                try
                {
                    IMongoDatabase database = this.GetDataBase();

                    // Existing indexes are listed so that only the missing ones are created; each
                    // index is named after its field path, so the names can be compared directly.
                    List<BsonDocument> existingIndexes = database.GetCollection<StoreManifestDBObj>(StoreManifestTableName)
                                                        .Indexes
                                                        .List()
                                                        .ToList();
                    // Reset so that a failure on an earlier attempt does not survive a later
                    // attempt that succeeds.
                    retVal = null;

                    if (existingIndexes != null)
                    {
                        foreach (var index in Indexes)
                        {
                            // Matching is by name only, so an existing index with the same name
                            // but different keys is left as it is.
                            if (!existingIndexes.Exists(item => item["name"] == index))
                            {
                                // Each entry in Indexes is a field path, used both as the
                                // ascending key and as the index name.
                                IndexKeysDefinition<StoreManifestDBObj> indexKey = Builders<StoreManifestDBObj>.IndexKeys.Ascending(index);
                                CreateIndexOptions indexOption = new CreateIndexOptions { Name = index };

                                CreateIndexModel<StoreManifestDBObj> indexModel = new CreateIndexModel<StoreManifestDBObj>(indexKey, indexOption);

                                database.GetCollection<StoreManifestDBObj>(StoreManifestTableName).Indexes.CreateOne(indexModel);
                                retVal = null;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    retVal = ex;
                }
                finally
                {
                    if (retVal != null)
                    {
                        Task.Delay(500).Wait();
                    }

                    nbAttempts++;
                }
            } while (retVal != null && nbAttempts < _nbMaxAttempts);

            // Null means every listed index exists or was created. Otherwise this is the exception
            // from the last attempt.
            return retVal;
        }

        /// <summary>
        /// Will permit to execute a ping against mongoDB server in order to check whether the service is up and running
        /// </summary>
        /// <returns>An exception in case of occurred error; otherwise null</returns>
        public Exception HealthCheck()
        {
            // There is no retry here, so a single failed ping is reported at once.
            Exception retVal = null;
            try
            {
                var database = GetDataBase();
                var command = new BsonDocument("ping", 1);

                // Exécution de la commande 'ping'
                var result = database.RunCommand<BsonDocument>(command);

                // Vérification de la réponse
                if (result["ok"].ToDouble() != 1.0)
                {
                    throw new InvalidOperationException("La base de données n'a pas répondu correctement à la commande ping.");
                }

            }
            catch(Exception ex)
            {
                retVal = ex;
            }

            return retVal;
        }

        #endregion methods
    }
}
