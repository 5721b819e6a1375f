/*
 * Stored record pairing a file name and hash with a completion flag.
 */
namespace GarnoNor.Models.Data
{
    public class MigratingFileDBObj : BaseMongoObject
    {
        public string FileName { get; set; }
        public string FileHash { get; set; }
        public bool MigrationComplete { get; set; }
    }
}
