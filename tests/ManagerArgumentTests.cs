using System;
using GarnoNor.Config;
using GarnoNor.Manager;
using SecureExchangesSDK.Models.Messenging;
using Xunit;

namespace GarnoNor.Tests
{
    /// <summary>
    /// Arguments the managers refuse come back as errors at once, without a call to the database:
    /// the instance points at a port where nothing listens, so any call would time out instead.
    /// </summary>
    public class ManagerArgumentTests
    {
        private readonly BaseTALDERAConfig _instance = new BaseTALDERAConfig { MongoDBConnectionString = "mongodb://localhost:9/?serverSelectionTimeoutMS=1000", ConfigName = "Unreachable" };

        [Fact]
        public void Refused_arguments_return_an_error_without_the_database()
        {
            Exception error;
            Assert.IsType<ArgumentNullException>(new LogManager(_instance).AddLogToDB(""));
            Assert.Empty(new LogManager(_instance).GetLogsByDateTimeAndMsg(default(DateTime), DateTime.Now, "x", out error));
            Assert.NotNull(error);
            Assert.IsType<ArgumentNullException>(new CacheManager(_instance).StoreCacheInDB(null));
            Assert.Null(new CacheManager(_instance).GetCache("", out error));
            Assert.IsType<ArgumentException>(error);
            Assert.IsType<ArgumentException>(new MigrationStatusManager(_instance).SetMigrationCompleteInStatus(true, Guid.Empty));
            Assert.IsType<ArgumentNullException>(new PlanUserManager(_instance).AddPlanUser(null));
            Assert.IsType<ArgumentNullException>(new PlanUserManager(_instance).UpdatePlanUserPlanId("plan", ""));
            Assert.IsType<ArgumentException>(new WebHookManager(_instance).UpdateExecutionDate(Guid.Empty));
            Assert.IsType<ArgumentNullException>(new WebHookManager(_instance).StoreWebHookToDB(null));

            var manifests = new StoreManifestManager(_instance);
            Assert.IsType<ArgumentNullException>(manifests.SaveStoreManifest(new StoreManifest(), new byte[0], new byte[] { 1 }));
            Assert.Null(manifests.GetStoreManifestsByCreateDate(DateTime.MinValue, DateTime.Now, out error));
            Assert.IsType<ArgumentException>(error);
            Assert.Null(manifests.GetManifestsByMultipleFields(null, DateTime.Now, DateTime.Now, out error));
            Assert.IsType<ArgumentException>(error);
            Assert.Null(manifests.GetStoreManifestByHash("", out error));
            Assert.Null(manifests.GetStoreManifestByTrackingIdOrDelRef(Guid.Empty, Guid.Empty, out error));
            Assert.IsType<ArgumentException>(error);
        }

        [Fact]
        public void An_unreachable_server_fails_the_health_check()
        {
            Assert.NotNull(new StoreManifestManager(_instance).HealthCheck());
        }
    }
}
