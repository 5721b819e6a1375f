/*
 * Log entry that AddLogToDB inserts and that queries filter by CreateDate and Message.
 */
using System;

namespace GarnoNor.Models.Data
{
    public class LogDBObj : BaseMongoObject
    {
        public DateTime CreateDate { get; set; }
        public string Message { get; set; }
    }


}
