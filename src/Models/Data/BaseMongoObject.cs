/*
 * Base for stored records; ToString returns the ObjectId's string form.
 */
using MongoDB.Bson;

namespace GarnoNor.Models.Data
{
    public class BaseMongoObject
    {
        public ObjectId Id { get; set; }

        public override string ToString()
        {
            return Id.ToString();
        }
    }
}
