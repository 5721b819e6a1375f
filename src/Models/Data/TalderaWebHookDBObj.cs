using SecureExchangesSDK.Models.Transport;
using System;

namespace GarnoNor.Models.Data
{
    /// <summary>
    /// Stored web hook entry
    /// </summary>
    public class TalderaWebHookDBObj : BaseMongoObject
    {
        /// <summary>
        /// Taldera entity
        /// </summary>
        public TalderaWebHook WebHook { get; set; }
        /// <summary>
        /// DateTime of the Web Hook creation in the DB
        /// </summary>
        public DateTime CreationDate { get; set; }
        /// <summary>
        /// DateTime when we execute the Web Hook, if it's null that mean we did not sent it yet
        /// </summary>
        public DateTime? ExecutionDate { get; set; }
        /// <summary>
        /// Identifier of the web hook
        /// </summary>
        public Guid WebHookID { get; set; }
    }
}
