using System;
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
                DBEncryptionKey = Convert.ToBase64String(new byte[32] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32 }),
                AzureADDBHashSalt = "salt"
            };
        }
    }
}
