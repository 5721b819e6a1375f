using System;
using System.Linq;
using GarnoNor.Config;

namespace GarnoNor.Tests
{
    /// <summary>
    /// The configuration the service hands the managers: the server from MONGO_URL (the stand-in on
    /// this machine's loopback by default), a database of the test class's own for each run.
    /// </summary>
    internal static class TestInstance
    {
        public static BaseTALDERAConfig Create(string testName)
        {
            return new BaseTALDERAConfig
            {
                MongoDBConnectionString = Environment.GetEnvironmentVariable("MONGO_URL") ?? "mongodb://localhost:27017/?serverSelectionTimeoutMS=5000",
                ConfigName = testName + "_" + Guid.NewGuid().ToString("N").Substring(0, 12),
                DBEncryptionKey = Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray()),
                AzureADDBHashSalt = "salt"
            };
        }
    }
}
