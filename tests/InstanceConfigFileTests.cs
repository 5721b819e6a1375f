using System;
using System.IO;
using GarnoNor.Config;
using GarnoNor.Helper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarnoNor.Tests
{
    // Mono makes its DPAPI key on first use without a lock: the classes that protect run one at a time.
    [Collection("DPAPI")]
    public class InstanceConfigFileTests : TempFolder
    {
        private string FilePath => Path.Combine(Folder, "instances.json");

        private static Exception RejectBad(string json) => json.Contains("bad") ? new InvalidDataException("rejected") : null;

        [Fact]
        public void An_added_instance_is_saved_protected_and_loads_back()
        {
            var file = new InstanceConfigFile(FilePath, null);

            Assert.Null(file.AddOrUpdate("one", "{\"ConfigName\":\"db1\"}"));
            Assert.Null(file.AddOrUpdate("ONE", "{\"ConfigName\":\"db2\"}"));

            Assert.DoesNotContain("db2", File.ReadAllText(FilePath));
            var result = file.Load();
            Assert.Null(result.FileError);
            var entry = Assert.Single(result.Entries);
            Assert.Equal("ONE", entry.Name);
            Assert.Equal(InstanceConfigFormat.Protected, entry.SourceFormat);
            Assert.Equal("{\"ConfigName\":\"db2\"}", entry.ConfigJson);
            Assert.False(result.FileRewritten);
        }

        [Fact]
        public void A_clear_entry_is_rewritten_protected_keeping_order_unknown_properties_and_unopenable_entries()
        {
            string broken = ConfigProtectionHelper.ProtectedPrefix + "AAAA";
            File.WriteAllText(FilePath, "[{\"Name\":\"a\",\"Config\":{\"x\":1},\"Extra\":\"keep\"}," +
                                        "{\"Name\":\"b\",\"CryptedConfig\":\"" + broken + "\"}," +
                                        "{\"Name\":\"c\",\"Config\":{\"bad\":1}}]");

            var result = new InstanceConfigFile(FilePath, RejectBad).Load();

            Assert.True(result.FileRewritten);
            Assert.Equal("{\"x\":1}", result.Entries[0].ConfigJson);
            Assert.Equal(InstanceConfigFormat.Clear, result.Entries[0].SourceFormat);
            Assert.NotNull(result.Entries[1].OpenError);
            Assert.IsType<InvalidDataException>(result.Entries[2].OpenError);

            JArray saved = JArray.Parse(File.ReadAllText(FilePath));
            Assert.Equal(new[] { "a", "b", "c" }, new[] { (string)saved[0]["Name"], (string)saved[1]["Name"], (string)saved[2]["Name"] });
            Assert.True(ConfigProtectionHelper.IsProtected((string)saved[0]["CryptedConfig"]));
            Assert.Equal(JTokenType.Null, saved[0]["Config"].Type);
            Assert.Equal("keep", (string)saved[0]["Extra"]);
            Assert.Equal(broken, (string)saved[1]["CryptedConfig"]);
            Assert.Equal(1, (int)saved[2]["Config"]["bad"]);
        }

        [Fact]
        public void An_unreadable_file_is_never_overwritten()
        {
            File.WriteAllText(FilePath, "[{\"Name\":\"a\"} trailing");
            var file = new InstanceConfigFile(FilePath, null);

            var result = file.Load();
            Assert.True(result.FileExists);
            Assert.NotNull(result.FileError);
            Assert.Empty(result.Entries);
            Assert.NotNull(file.AddOrUpdate("b", "{}"));
            Assert.Equal("[{\"Name\":\"a\"} trailing", File.ReadAllText(FilePath));
        }

        [Fact]
        public void A_configuration_the_validator_rejects_is_not_saved()
        {
            var file = new InstanceConfigFile(FilePath, RejectBad);

            Assert.IsType<InvalidDataException>(file.AddOrUpdate("a", "{\"bad\":true}"));
            Assert.IsType<ArgumentNullException>(file.AddOrUpdate("a", ""));
            Assert.False(File.Exists(FilePath));
        }
    }
}
