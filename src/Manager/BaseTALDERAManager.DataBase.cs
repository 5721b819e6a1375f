using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using GarnoNor.Helper;
using System.Security.Cryptography.X509Certificates;

namespace GarnoNor.Manager
{
    public partial class BaseTALDERAManager
    {
        private static readonly object _registerLock = new object();

        /// <summary>
        /// The database named DBName on the instance's server, read with the given preference or
        /// the server's default. The client certificate is ClientPFXPath when it is set. The
        /// first call registers the CustomGuidSerializer, without which the driver refuses Guids.
        /// </summary>
        public IMongoDatabase GetDataBase(ReadPreference readPreference = null)
        {
            lock (_registerLock)
            {
                if (!_isBsonGuidSerializerRegister)
                {
                    BsonSerializer.RegisterSerializer(new CustomGuidSerializer());
                    _isBsonGuidSerializerRegister = true;
                }
            }

            MongoClientSettings settings = MongoClientSettings.FromConnectionString(_instance.MongoDBConnectionString);

            if (!string.IsNullOrEmpty(_instance.ClientPFXPath))
            {
                settings.UseTls = true;
                settings.SslSettings = new SslSettings
                {
                    ClientCertificates = new[] { new X509Certificate2(_instance.ClientPFXPath, _instance.ClientPFXPsw) }
                };
            }

            MongoDatabaseSettings databaseSettings = new MongoDatabaseSettings();

            if (readPreference != null)
            {
                databaseSettings.ReadPreference = readPreference;
            }

            return new MongoClient(settings).GetDatabase(_instance.DBName, databaseSettings);
        }
    }
}
