using System;
using GarnoNor.Config;
using GarnoNor.Manager;
using GarnoNor.Models.Contract;
using Xunit;

namespace GarnoNor.Tests
{
    public class MigrationStatusManagerTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own manager and
        /// its own freshly named configuration.
        /// </summary>
        private readonly MigrationStatusManager _manager = new MigrationStatusManager(TestInstance.Create("Migration"));

        [Fact]
        public void The_migration_in_progress_is_kept_until_marked_complete_then_a_new_one_starts()
        {
            var first = _manager.GetMigrationStatus(out Exception error);
            Assert.Null(error);
            Assert.False(first.MigrationComplete);
            // While the current migration is not complete, repeated reads return the same
            // migration ID.
            Assert.Equal(first.MigrationID, _manager.GetMigrationStatus(out error).MigrationID);

            Assert.Null(_manager.SetMigrationCompleteInStatus(true, first.MigrationID));

            var next = _manager.GetMigrationStatus(out error);
            // Once the current migration is marked complete, the next read starts a new one with a
            // different ID.
            Assert.NotEqual(first.MigrationID, next.MigrationID);
            Assert.False(next.MigrationComplete);
        }

        [Fact]
        public void A_migration_that_can_not_be_started_reports_the_error()
        {
            // A failure is reported as a null status with the error in the out parameter, not as a
            // thrown exception.
            Assert.Null(new MigrationStatusManager(new ServerLostAfterFirstCall()).GetMigrationStatus(out Exception error));
            Assert.NotNull(error);
        }

        /// <summary>
        /// The test instance, whose server no longer answers after the first database call.
        /// </summary>
        private sealed class ServerLostAfterFirstCall : ISESARMongoDB
        {
            private readonly BaseTALDERAConfig _config = TestInstance.Create("Migration");
            private int _calls;

            /// <summary>
            /// Only the first read of this property returns the real server. Later reads point to
            /// an unreachable loopback address with a 100 ms selection timeout, so those calls fail
            /// quickly. Assigned values are ignored.
            /// </summary>
            public string MongoDBConnectionString { get => _calls++ == 0 ? _config.MongoDBConnectionString : "mongodb://localhost:9/?serverSelectionTimeoutMS=100"; set { } }
            public string DBName => _config.DBName;
            public string ClientPFXPath { get; set; }
            public string ClientPFXPsw { get; set; }
            public string DBEncryptionKey { get; set; }
            public string AzureADDBHashSalt { get; set; }
            public byte[] DBKey => null;
            public string ConfigName { get; set; }
        }
    }
}
