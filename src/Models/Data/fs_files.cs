/*
 * Follows the GridFS file record layout: total length, chunk size, upload time, hash and file
 * name.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;

namespace GarnoNor.Models.Data
{
    public class fs_files : BaseMongoObject
    {
        public long length { get; set; }
        public int chunkSize { get; set; }
        public DateTime uploadDate { get; set; }
        public string md5 { get; set; }
        public string filename { get; set; }
        /// <summary>
        /// Stored under the element name "metadata" and read into Metadata.
        /// </summary>
        [BsonElement("metadata")]
        public Metadata metadata { get; set; }
    }


}
