using System;
using GarnoNor.Manager;
using Xunit;

namespace GarnoNor.Tests
{
    public class MigrationStatusManagerTests
    {
        private readonly MigrationStatusManager _manager = new MigrationStatusManager(TestInstance.Create("Migration"));

        [Fact]
        public void The_migration_in_progress_is_kept_until_marked_complete_then_a_new_one_starts()
        {
            var first = _manager.GetMigrationStatus(out Exception error);
            Assert.Null(error);
            Assert.False(first.MigrationComplete);
            Assert.Equal(first.MigrationID, _manager.GetMigrationStatus(out error).MigrationID);

            Assert.Null(_manager.SetMigrationCompleteInStatus(true, first.MigrationID));

            var next = _manager.GetMigrationStatus(out error);
            Assert.NotEqual(first.MigrationID, next.MigrationID);
            Assert.False(next.MigrationComplete);
        }
    }
}
