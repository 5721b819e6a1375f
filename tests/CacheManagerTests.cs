using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using GarnoNor.Manager;
using GarnoNor.Models;
using GarnoNor.Models.Data;
using MongoDB.Driver;
using Newtonsoft.Json;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.SecureExchanges;
using Xunit;

namespace GarnoNor.Tests
{
    public class CacheManagerTests : IDisposable
    {
        private readonly RSACryptoServiceProvider _rsa = new RSACryptoServiceProvider(2048);
        private readonly GarnoNor.Config.BaseTALDERAConfig _instance = TestInstance.Create("Cache");
        private readonly CacheManager _manager;

        public CacheManagerTests() => _manager = new CacheManager(_instance);

        public void Dispose() => _rsa.Dispose();

        /// <summary>
        /// A cache entry as the service stores it: the messages encrypted with a key and IV that are
        /// encrypted for its communication key.
        /// </summary>
        private MessengingListStore Store(int messageCount)
        {
            byte[] key = CryptoHelper.GenerateSecureRandomByteArray(32), iv = CryptoHelper.GenerateSecureRandomByteArray(16);
            string messages = JsonConvert.SerializeObject(Enumerable.Range(0, messageCount).Select(i => new SEMessenging()).ToList());
            return new MessengingListStore
            {
                Key = Convert.ToBase64String(_rsa.Encrypt(key, true)),
                IV = Convert.ToBase64String(_rsa.Encrypt(iv, true)),
                Messages = CryptoHelper.EncryptStringToB64(messages, key, iv)
            };
        }

        [Fact]
        public void Only_the_newest_stored_cache_is_read_until_it_is_flushed()
        {
            string comKey = _rsa.ToXmlString(true);
            Assert.Null(_manager.StoreCacheInDB(Store(1)));
            Assert.Null(_manager.StoreCacheInDB(Store(3)));

            List<SEMessenging> messages = _manager.GetCache(comKey, out Exception error);
            Assert.Null(error);
            Assert.Equal(3, messages.Count);

            Assert.Null(_manager.FlushCache());
            Assert.Empty(_manager.GetCache(comKey, out error));
        }

        [Fact]
        public void A_corrupted_entry_is_marked_and_the_other_entries_still_read()
        {
            Assert.Null(_manager.StoreCacheInDB(Store(2)));
            var collection = _manager.GetDataBase().GetCollection<CacheDBObj>("Cache");
            var corrupted = new CacheDBObj { StoreList = new MessengingListStore { Key = "AAAA", IV = "AAAA", Messages = "AAAA" }, CreatedTime = DateTime.Now };
            collection.InsertOne(corrupted);

            Assert.Equal(2, _manager.GetCache(_rsa.ToXmlString(true), out Exception error).Count);

            Assert.Null(error);
            Assert.True(collection.Find(x => x.Id == corrupted.Id).First().IsCorrupted);
            Assert.Single(new LogManager(_instance).GetLogsByDateTimeAndMsg(DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1), corrupted.Id.ToString(), out error));
        }
    }
}
