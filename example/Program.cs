using System;
using System.IO;
using System.Text.Json;
using GarnoNor.Config;
using GarnoNor.Manager;

namespace GarnoNor.Example
{
    /// <summary>
    /// Uses the library as the service does: saves an instance, loads it back, checks its database
    /// and writes then reads a log. The server is the first argument, else MONGO_URL.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string server = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("MONGO_URL");
            string instancesPath = Path.Combine(Path.GetTempPath(), "garnonor-example-instances.json");

            var file = new InstanceConfigFile(instancesPath, null);
            var saved = new BaseTALDERAConfig { ConfigName = "GarnoNorExample", MongoDBConnectionString = server };
            Exception error = file.AddOrUpdate("example", JsonSerializer.Serialize(saved));
            if (error != null)
            {
                Console.WriteLine("Saving the instance failed: " + error.Message);
                return 1;
            }

            InstanceConfigEntry entry = file.Load().Entries.Find(item => item.Name == "example");
            Console.WriteLine($"Instance '{entry.Name}' loaded, saved as {entry.SourceFormat}, from {instancesPath}");
            BaseTALDERAConfig config = JsonSerializer.Deserialize<BaseTALDERAConfig>(entry.ConfigJson);

            error = new StoreManifestManager(config).HealthCheck();
            Console.WriteLine("Health check of database " + config.DBName + ": " + (error == null ? "ok" : error.Message));
            if (error != null)
            {
                return 1;
            }

            var logs = new LogManager(config);
            DateTime start = DateTime.Now.AddSeconds(-1);
            logs.AddLogToDB("Example started");
            foreach (var log in logs.GetLogsByDateTimeAndMsg(start, DateTime.Now.AddSeconds(1), "example", out error))
            {
                Console.WriteLine($"Log read back: {log.CreateDate:u} {log.Message}");
            }
            return error == null ? 0 : 1;
        }
    }
}
