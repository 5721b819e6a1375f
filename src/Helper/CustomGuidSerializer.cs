/*
 * Maps Guid values to and from BSON for the MongoDB driver. Writing emits binary data tagged with
 * the standard UUID subtype, built from Guid.ToByteArray. Reading accepts either a string, parsed
 * as text, or binary data, and rejects any other BSON type with a serialization exception. The
 * non-generic members forward to or repeat the typed ones.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using System;

namespace GarnoNor.Helper
{
    /// <summary>
    /// Class that will permit to handle Guid properly
    /// </summary>
    public class CustomGuidSerializer : IBsonSerializer<Guid>
    {
        /// <inheritdoc cref="MongoDB.Bson.Serialization.IBsonSerializer.ValueType"/>
        public Type ValueType => typeof(Guid);

        /// <inheritdoc cref="MongoDB.Bson.Serialization.IBsonSerializer.Deserialize(BsonDeserializationContext, BsonDeserializationArgs)"/>
        public Guid Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        {
            BsonType bsonType = context.Reader.GetCurrentBsonType();

            switch (bsonType)
            {
                case BsonType.String:
                    // Guid.Parse throws a FormatException when the stored text is not a valid
                    // Guid.
                    return Guid.Parse(context.Reader.ReadString());

                case BsonType.Binary:
                    // The Guid constructor reverses ToByteArray, so values written by Serialize
                    // round-trip. The binary subtype is not checked, and data that is not 16 bytes
                    // long makes the constructor throw.
                    return new Guid(context.Reader.ReadBinaryData().Bytes);

                default:
                    throw new BsonSerializationException($"Impossible de désérialiser le type BSON {bsonType} en GUID.");
            }
        }

        /// <inheritdoc cref="MongoDB.Bson.Serialization.IBsonSerializer.Serialize(BsonSerializationContext, BsonSerializationArgs, object)"/>
        public void Serialize(BsonSerializationContext context, BsonSerializationArgs args, Guid value)
        {
            context.Writer.WriteBinaryData(new BsonBinaryData(value.ToByteArray(), BsonBinarySubType.UuidStandard));
        }

        /// <inheritdoc cref="MongoDB.Bson.Serialization.IBsonSerializer.Serialize(BsonSerializationContext, BsonSerializationArgs, object)"/>
        public void Serialize(BsonSerializationContext context, BsonSerializationArgs args, object value)
        {
            // A value that is not a boxed Guid fails at this cast before anything is written.
            context.Writer.WriteBinaryData(new BsonBinaryData(((Guid)value).ToByteArray(), BsonBinarySubType.UuidStandard));
        }

        /// <inheritdoc cref="MongoDB.Bson.Serialization.IBsonSerializer.Deserialize(BsonDeserializationContext, BsonDeserializationArgs)"/>
        object IBsonSerializer.Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        {
            return Deserialize(context, args);
        }
    }
}
