/*
 * One migration run, found by MigrationID and ordered by StartMigration; EndMigration stays null
 * until the run is closed.
 */
using System;

namespace GarnoNor.Models.Data
{
    public class MigrationStatusDBObj : BaseMongoObject
    {
        public Guid MigrationID { get; set; }
        public bool MigrationComplete { get; set; }
        public DateTime StartMigration { get; set; }
        public DateTime? EndMigration { get; set; }
    }
}
