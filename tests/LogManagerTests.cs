using System;
using System.Linq;
using GarnoNor.Manager;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace GarnoNor.Tests
{
    public class LogManagerTests
    {
        private readonly LogManager _manager = new LogManager(TestInstance.Create("Logs"));

        [Fact]
        public void A_log_is_found_by_date_range_and_message_ignoring_case()
        {
            Assert.Null(_manager.AddLogToDB("Cache loaded for Instance A"));
            Assert.Null(_manager.AddLogToDB("Other event"));

            var logs = _manager.GetLogsByDateTimeAndMsg(DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1), "instance a", out Exception error);

            Assert.Null(error);
            Assert.Equal("Cache loaded for Instance A", Assert.Single(logs).Message);
            Assert.Empty(_manager.GetLogsByDateTimeAndMsg(DateTime.Now.AddMinutes(1), DateTime.Now.AddMinutes(2), "instance", out error));
        }

        [Fact]
        public void The_date_index_is_created_once()
        {
            Assert.Null(_manager.CreateDefaultIndexes());
            Assert.Null(_manager.CreateDefaultIndexes());

            var indexes = _manager.GetDataBase().GetCollection<BsonDocument>("Logs").Indexes.List().ToList();
            Assert.Single(indexes, index => index["name"] == "CreateDate");
            Assert.Single(_manager.GetLogsByDateTimeAndMsg(DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1), "logs index", out _));
        }
    }
}
