using System;
using System.Net;
using GarnoNor.Config;
using GarnoNor.Exceptions;
using GarnoNor.Helper;
using GarnoNor.Helpers;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Core.Clusters;
using MongoDB.Driver.Core.Connections;
using MongoDB.Driver.Core.Servers;
using Xunit;

namespace GarnoNor.Tests
{
    public class HelperTests
    {
        [Fact]
        public void A_retry_later_failure_is_rejected_only_past_the_grace_period_and_others_at_once()
        {
            DateTime created = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            var retryLater = new ResendRetryLaterException("503", null);

            Assert.False(ResendFailureHelper.ShouldReject(retryLater, created, created.AddMinutes(ResendFailureHelper.GracePeriodMinutes)));
            Assert.True(ResendFailureHelper.ShouldReject(retryLater, created, created.AddMinutes(ResendFailureHelper.GracePeriodMinutes).AddSeconds(1)));
            Assert.True(ResendFailureHelper.ShouldReject(new ResendErrorException("error", "log"), created, created));
            Assert.Equal("503", retryLater.LogMessage);
            Assert.Throws<ArgumentNullException>(() => ResendFailureHelper.ShouldReject(null, created, created));
        }

        [Fact]
        public void Database_errors_are_told_from_communication_errors()
        {
            var connectionId = new ConnectionId(new ServerId(new ClusterId(), new DnsEndPoint("localhost", 27017)));
            var write = new MongoClientException("write refused");

            Assert.True(ErrorHelper.IsDBCommunicationException(new MongoConnectionException(connectionId, "down")));
            Assert.True(ErrorHelper.IsDBCommunicationException(new MongoAuthenticationException(connectionId, "denied")));
            Assert.True(ErrorHelper.IsMongoException(write));
            Assert.False(ErrorHelper.IsDBCommunicationException(write));
            Assert.False(ErrorHelper.IsMongoException(new TimeoutException()));

            var config = new BaseTALDERAConfig();
            ErrorHelper.SetIgnoreDatabase(config, true, true);
            Assert.True(config.IgnoreDatabase && config.FallbackEngaged);
        }

        [Fact]
        public void Guids_are_read_from_binary_or_string_and_refused_from_other_types()
        {
            Guid id = Guid.NewGuid();
            var serializer = new CustomGuidSerializer();

            var document = new BsonDocument();
            using (var writer = new BsonDocumentWriter(document))
            {
                writer.WriteStartDocument();
                writer.WriteName("id");
                serializer.Serialize(BsonSerializationContext.CreateRoot(writer), new BsonSerializationArgs(), id);
                writer.WriteEndDocument();
            }
            document.Add("text", id.ToString()).Add("number", 1);

            Assert.Equal(id, Read(serializer, document, "id"));
            Assert.Equal(id, Read(serializer, document, "text"));
            Assert.Throws<BsonSerializationException>(() => Read(serializer, document, "number"));
        }

        private static Guid Read(CustomGuidSerializer serializer, BsonDocument document, string name)
        {
            using (var reader = new BsonDocumentReader(document))
            {
                reader.ReadStartDocument();
                while (reader.ReadBsonType() != BsonType.EndOfDocument)
                {
                    if (reader.ReadName() == name)
                    {
                        return serializer.Deserialize(BsonDeserializationContext.CreateRoot(reader), new BsonDeserializationArgs());
                    }
                    reader.SkipValue();
                }
                throw new InvalidOperationException(name);
            }
        }
    }
}
