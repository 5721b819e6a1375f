/*
 * Follows the GridFS chunk layout: files_id links the chunk to its file, and n orders the chunks.
 */
using MongoDB.Bson;

namespace GarnoNor.Models.Data
{
    public class fs_chunk : BaseMongoObject
    {
        public ObjectId files_id { get; set; }
        public int n { get; set; }
        public byte[] data { get; set; }
    }
}
