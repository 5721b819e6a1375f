/*
 * Stores encrypted message lists as cache records in the "Cache" collection and reads them back
 * decrypted. A record counts as pending while ExecutedDate is null. StoreCacheInDB inserts a new
 * record and marks every other pending record executed. GetCache decrypts all pending records, and
 * FlushCache marks them all executed. Each public method tries its database work up to three times
 * and returns the last exception instead of throwing, or null on success. Records that fail to
 * decrypt are logged and flagged through UpdateCorruptedCache, but they stay pending.
 */
using MongoDB.Driver;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Serializers;
using SecureExchangesSDK.Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SecureExchangesSDK.SecureExchanges;
using Newtonsoft.Json;
using System.Linq;
using GarnoNor.Models;
using GarnoNor.Models.Data;
using GarnoNor.Models.Contract;

namespace GarnoNor.Manager
{
    public class CacheManager : BaseTALDERAManager
    {
        private const string _CacheTableName = "Cache";
        /// <summary>
        /// Total tries per operation, counting the first one; 3 allows two retries after an initial
        /// failure.
        /// </summary>
        private const int _NbMaxAttempts = 3;

        public CacheManager(ISESARMongoDB instance) : base(instance)
        {
        }
        /// <summary>
        /// Returns null once stored. The insert runs before the update so that the Id the driver
        /// fills in on insert can be excluded from the update, which leaves the new record as the
        /// only pending one. The object is built inside the loop, so a retry after a failed update
        /// inserts a fresh copy, and the next update then also marks the earlier copy executed.
        /// </summary>
        public Exception StoreCacheInDB(MessengingListStore storeList)
        {
            if (storeList == null)
            {
                return new ArgumentNullException($"storeList cannot be null");
            }

            int attempts = 0;
            Exception lastExc = null;

            do
            {
                try
                {
                    var db = GetDataBase(_defaultReadPref);

                    var cacheObject = new CacheDBObj()
                    {
                        StoreList = storeList,
                        CreatedTime = DateTime.Now
                    };

                    db.GetCollection<CacheDBObj>(_CacheTableName).InsertOne(cacheObject);

                    // Mark other pending caches as executed
                    var updateBuilder = Builders<CacheDBObj>.Update.Set(x => x.ExecutedDate, DateTime.Now);
                    db.GetCollection<CacheDBObj>(_CacheTableName).UpdateMany(x => x.ExecutedDate == null && x.Id != cacheObject.Id, updateBuilder);

                    lastExc = null;
                }
                catch (Exception ex)
                {
                    lastExc = ex;
                }
                finally
                {
                    // Waits half a second only after a failed attempt. The counter rises either
                    // way, and the loop condition ends it on success or after the third try.
                    if (lastExc != null)
                    {
                        Task.Delay(500).Wait();
                    }

                    attempts++;
                }
            } while (lastExc != null && attempts < _NbMaxAttempts);

            return lastExc;
        }

        /// <summary>
        /// Returns null only for an empty key. Otherwise it returns the messages gathered, possibly
        /// an empty list, with exOccured holding the last exception if all three tries failed.
        /// </summary>
        public List<SEMessenging> GetCache(string pkcsComKey, out Exception exOccured)
        {
            if (string.IsNullOrEmpty(pkcsComKey))
            {
                exOccured = new ArgumentException($"PKCS com key cannot be null or empty.");
                return null;
            }

            List<SEMessenging> output = new List<SEMessenging>();
            int attempts = 0;
            exOccured = null;

            do
            {
                try
                {
                    var db = GetDataBase(_defaultReadPref);

                    var query = db.GetCollection<CacheDBObj>(_CacheTableName).Find(x => x.ExecutedDate == null).ToList();

                    if (query.Any())
                    {
                        foreach (var item in query)
                        {
                            // The Base64 Key and IV are RSA ciphertexts opened with pkcsComKey.
                            // They then decrypt the Base64 Messages into a JSON list of
                            // SEMessenging that is appended to output. A failure here only affects
                            // this record.
                            try
                            {
                                //Decrypt key
                                var decryptKey = CryptoHelper.DecryptRSAContent(pkcsComKey, Convert.FromBase64String(item.StoreList.Key), true);

                                //Decrypt IV
                                var decryptIv = CryptoHelper.DecryptRSAContent(pkcsComKey, Convert.FromBase64String(item.StoreList.IV), true);

                                output.AddRange(JsonConvert.DeserializeObject<List<SEMessenging>>(CryptoHelper.DecryptStringFromBytes(Convert.FromBase64String(item.StoreList.Messages),
                                                                                                                                        decryptKey,
                                                                                                                                        decryptIv)));
                            }
                            catch (Exception exCorrupted)
                            {
                                // The record is flagged, but its ExecutedDate stays null, so the
                                // next GetCache reads and tries it again.
                                var logs = new LogManager(_instance);

                                logs.AddLogToDB($"Exception : An error has occur when try to load cache for the record {item.Id}");

                                UpdateCorruptedCache(item.Id, exCorrupted);
                            }
                        }
                    }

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

                    attempts++;
                }

            } while (exOccured != null && attempts < _NbMaxAttempts);
            
            return output;
        }

        /// <summary>
        /// Makes a single attempt that flags the record and saves the exception message and update
        /// time. A database failure here is only logged, so GetCache goes on with the next record.
        /// </summary>
        private void UpdateCorruptedCache(ObjectId id, Exception ex)
        {
            try
            {
                var database = GetDataBase(_defaultReadPref);

                var collection = database.GetCollection<CacheDBObj>(_CacheTableName);

                var setDateBuilder = Builders<CacheDBObj>.Update.Set(x => x.IsCorrupted, true)
                    .Set(x => x.Exception, ex.Message)
                    .Set(x => x.LastUpdateTime, DateTime.Now);

                collection.UpdateOne(x => x.Id == id, setDateBuilder);
            }
            catch(Exception dbEx)
            {
                var logs = new LogManager(_instance);
                logs.AddLogToDB($"Exception : An error has occur when try to load cache for the record {id} : {dbEx.Message}");
            }
        }

        /// <summary>
        /// Marks every pending record executed and returns null on success. Unlike the other
        /// methods here, it retries without waiting between attempts.
        /// </summary>
        public Exception FlushCache()
        {
            int attempts = 0;
            Exception lastExc = null;

            do
            {
                try
                {
                    var database = GetDataBase(_defaultReadPref);

                    var filterBuilder = Builders<CacheDBObj>.Filter.Eq(x => x.ExecutedDate, null);

                    var updateBuilder = Builders<CacheDBObj>.Update.Set(x => x.ExecutedDate, DateTime.Now).Set(x => x.LastUpdateTime, DateTime.Now);

                    var collection = database.GetCollection<CacheDBObj>(_CacheTableName);

                    collection.UpdateMany(filterBuilder, updateBuilder);

                    lastExc = null;
                }
                catch(Exception ex)
                {
                    lastExc = ex;
                }
                finally
                {
                    attempts++;
                }
            } while (lastExc != null && attempts < _NbMaxAttempts);

            return lastExc;
        }
    }


}
