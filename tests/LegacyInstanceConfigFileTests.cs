using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using GarnoNor.Config;
using GarnoNor.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Transport;
using Xunit;

[assembly: System.Runtime.InteropServices.Guid("6f1d8c52-8a1e-4c0b-9a53-2c1f0e7b4d19")]

namespace GarnoNor.Tests
{
    // Mono makes its DPAPI key on first use without a lock: the classes that protect run one at a time.
    [Collection("DPAPI")]
    public class LegacyInstanceConfigFileTests : TempFolder
    {
        private static readonly Assembly _ServiceAssembly = typeof(LegacyInstanceConfigFileTests).Assembly;
        private readonly Keys _keys = new Keys { Key = CryptoHelper.GenerateSecureRandomByteArray(32), IV = CryptoHelper.GenerateSecureRandomByteArray(16) };
        private readonly List<string> _log = new List<string>();
        private string FilePath => Path.Combine(Folder, "instances.json");
        private string KeyPath => Path.Combine(Folder, LegacyInstanceConfigFile.KeyFileName);

        /// <summary>
        /// Saves the keys as the previous versions did: encrypted with the machine RSA key container of the service.
        /// </summary>
        private void WriteKeyFile()
        {
            var parameters = new CspParameters { KeyContainerName = LegacyInstanceConfigFile.GetKeyContainerName(_ServiceAssembly), Flags = CspProviderFlags.UseMachineKeyStore };
            using (var rsa = new RSACryptoServiceProvider(parameters))
            {
                File.WriteAllText(KeyPath, Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(_keys)), true)));
            }
        }

        private string Legacy(string json) => CryptoHelper.EncryptStringToB64(json, _keys.Key, _keys.IV);

        private LegacyInstanceConfigFile Open(ConfigJsonValidator validator = null) => new LegacyInstanceConfigFile(FilePath, validator, _ServiceAssembly, _log.Add);

        [Fact]
        public void Entries_saved_with_the_key_file_are_opened_rewritten_protected_and_the_key_file_removed()
        {
            Assert.EndsWith("_TALDERA", LegacyInstanceConfigFile.GetKeyContainerName(_ServiceAssembly));
            WriteKeyFile();
            File.WriteAllText(FilePath, "[{\"Name\":\"old\",\"CryptedConfig\":\"" + Legacy("{\"ConfigName\":\"db\"}") + "\"}]");

            var result = Open().Load();

            var entry = Assert.Single(result.Entries);
            Assert.Equal(InstanceConfigFormat.Other, entry.SourceFormat);
            Assert.Equal("{\"ConfigName\":\"db\"}", entry.ConfigJson);
            Assert.True(result.FileRewritten);
            Assert.True(ConfigProtectionHelper.IsProtected((string)JArray.Parse(File.ReadAllText(FilePath))[0]["CryptedConfig"]));
            Assert.False(File.Exists(KeyPath));
            Assert.Single(_log);
        }

        [Fact]
        public void The_key_file_stays_while_a_value_without_protection_remains()
        {
            WriteKeyFile();
            File.WriteAllText(FilePath, "[{\"Name\":\"good\",\"CryptedConfig\":\"" + Legacy("{}") + "\"}," +
                                        "{\"Name\":\"rejected\",\"CryptedConfig\":\"" + Legacy("{\"bad\":1}") + "\"}]");

            var result = Open(json => json.Contains("bad") ? new InvalidDataException() : null).Load();

            Assert.True(result.FileRewritten);
            Assert.NotNull(result.Entries[1].OpenError);
            Assert.True(File.Exists(KeyPath));
        }

        [Fact]
        public void A_missing_key_file_is_reported_on_each_old_format_entry()
        {
            File.WriteAllText(FilePath, "[{\"Name\":\"a\",\"CryptedConfig\":\"" + Legacy("{}") + "\"},{\"Name\":\"b\",\"CryptedConfig\":\"" + Legacy("{}") + "\"}]");

            var result = Open().Load();

            Assert.All(result.Entries, entry => Assert.Contains("FileNotFoundException", entry.OpenError.Message));
            Assert.False(result.FileRewritten);
        }
    }
}
