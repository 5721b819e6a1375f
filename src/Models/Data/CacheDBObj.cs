using System;

namespace GarnoNor.Models.Data
{
    /// <summary>
    /// A cache entry can be read only while ExecutedDate is null; a corrupted entry stays pending
    /// but is marked for checking.
    /// </summary>
    public class CacheDBObj : BaseMongoObject
    {
        public MessengingListStore StoreList { get; set; }
        /// <summary>
        /// DateTime creation in The DB
        /// </summary>
        public DateTime CreatedTime { get; set; }
        /// <summary>
        /// Date Exec cache from the DB, If null then can be manipulate else its over and nobody can manipulate 
        /// </summary>
        public DateTime? ExecutedDate { get; set; }
        /// <summary>
        /// This item is in error and need to be checked
        /// </summary>
        public bool IsCorrupted { get; set; }
        /// <summary>
        /// Reason of the exception if there was some error
        /// </summary>
        public string Exception { get; set; }
        /// <summary>
        /// Last Time that this object has been updated
        /// </summary>
        public DateTime LastUpdateTime { get; set; }
    }
}
