/*
 * Exercises StoreManifestManager against a MongoDB database of its own for each test. A manifest
 * is saved with its body and a second byte array, then found by the SHA-512 of its JSON, by
 * tracking ID, by delivery reference, by creation-date window and by a free-text search over
 * several fields. It also checks that default index creation can run twice and that the health
 * check passes. Lookups report failure through an out Exception and return null, not an empty
 * list, when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarnoNor.Manager;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Entity;
using SecureExchangesSDK.Models.Messenging;
using Xunit;

namespace GarnoNor.Tests
{
    public class StoreManifestManagerTests
    {
        /// <summary>
        /// Fixed UTC creation time, so the date-window tests can place their bounds exactly around
        /// it.
        /// </summary>
        private static readonly DateTime _Created = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);
        private readonly StoreManifestManager _manager = new StoreManifestManager(TestInstance.Create("Manifests"));
        /// <summary>
        /// _trackingId goes into TrackingRecipientList and _delRef into the recipient's DelRef; the
        /// recipient's own TrackingID is a fresh random value that no test queries.
        /// </summary>
        private readonly Guid _trackingId = Guid.NewGuid(), _delRef = Guid.NewGuid();

        private StoreManifest Manifest() => new StoreManifest
        {
            OriginalRecipientInfo = new RecipientInfo { CreateOn = _Created, Subject = "Quarterly Report", ContactInfo = "Desk@Example.com" },
            Recipients = new List<Recipient> { new Recipient { Email = "Ann@Example.com", TrackingID = Guid.NewGuid().ToString(), DelRef = _delRef.ToString() } },
            FilesMetaData = new List<FileMetaData> { new FileMetaData { FileHash = "ABC123", RealFileName = "Report.PDF" } },
            TrackingRecipientList = new List<TrackingRecipient> { new TrackingRecipient { TrackingID = _trackingId } }
        };

        [Fact]
        public void A_saved_manifest_is_found_by_hash_tracking_id_delivery_reference_and_creation_date()
        {
            StoreManifest manifest = Manifest();
            Assert.Null(_manager.SaveStoreManifest(manifest, new byte[] { 1, 2 }, new byte[] { 3 }));

            // No hash was passed to SaveStoreManifest, so the manifest is expected to be keyed by
            // the SHA-512 of its Newtonsoft JSON, and recomputing that here finds it.
            var byHash = _manager.GetStoreManifestByHash(CryptoHelper.GetSHA512HashOfString(JsonConvert.SerializeObject(manifest)), out Exception error);
            Assert.Null(error);
            Assert.Equal(new byte[] { 1, 2 }, byHash.Body);
            Assert.Equal(byHash.Id, _manager.GetStoreManifestByTrackingID(_trackingId, out error).Id);
            // The random tracking ID matches nothing, so the hit can only come through the DelRef
            // half of the either-or query.
            Assert.Equal(byHash.Id, _manager.GetStoreManifestByTrackingIdOrDelRef(Guid.NewGuid(), _delRef, out error).Id);
            // A random DelRef matches nothing and gives null rather than an exception.
            Assert.Null(_manager.GetStoreManifestByDelRef(Guid.NewGuid(), out error));

            // The window includes its start and excludes its end: [created, created+1s) finds the
            // manifest, while [created−1s, created) on the next line does not and returns null.
            Assert.Single(_manager.GetStoreManifestsByCreateDate(_Created, _Created.AddSeconds(1), out error));
            Assert.Null(_manager.GetStoreManifestsByCreateDate(_Created.AddSeconds(-1), _Created, out error));
            Assert.Null(error);
        }

        [Fact]
        public void Manifests_are_searched_by_subject_and_contact_ignoring_case_recipient_email_and_file()
        {
            // Here the hash is passed explicitly instead of being derived from the JSON.
            Assert.Null(_manager.SaveStoreManifest(Manifest(), new byte[] { 1 }, new byte[] { 1 }, "hash"));
            DateTime end = _Created.AddDays(1);

            // A subject fragment, the contact as written, and the recipient email, file hash and
            // file name in other case each find the manifest, so the search spans these fields and
            // ignores case.
            foreach (string search in new[] { "Quarterly", "Desk@Example.com", "ann@example.com", "abc123", "report.pdf" })
            {
                Assert.Single(_manager.GetManifestsByMultipleFields(search, _Created, end, out Exception error));
                Assert.Null(error);
            }
            // A window that starts a day after creation excludes the manifest even though its
            // subject matches.
            Assert.Null(_manager.GetManifestsByMultipleFields("Quarterly", end, end.AddDays(1), out _));
        }

        [Fact]
        public void The_default_indexes_are_created_once_and_the_server_answers_the_health_check()
        {
            Assert.Null(_manager.HealthCheck());
            Assert.Null(_manager.CreateDefaultIndexes());
            // A second call must also return null, so creating indexes that already exist is not
            // an error.
            Assert.Null(_manager.CreateDefaultIndexes());

            // Only names starting with "StoreManifest." are compared, which leaves out the default
            // _id index, and sorting makes the check independent of creation order.
            var names = _manager.GetDataBase().GetCollection<BsonDocument>("StoreManifest").Indexes.List().ToList().Select(index => index["name"].AsString);
            Assert.Equal(new[] { "StoreManifest.FilesMetaData.RealFileName", "StoreManifest.OriginalRecipientInfo.Subject", "StoreManifest.TrackingRecipientList.TrackingID" },
                         names.Where(name => name.StartsWith("StoreManifest.")).OrderBy(name => name));
        }
    }
}
