using MongoDB.Driver;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Bson;
using GarnoNor.Models.Contract;

namespace GarnoNor.Manager
{
    public partial class BaseTALDERAManager
    {
        /// <summary>
        /// Set by the first GetDataBase, once the CustomGuidSerializer is registered.
        /// </summary>
        private static bool _isBsonGuidSerializerRegister;

        internal ISESARMongoDB _instance; //Receive our Instance 
        /// <summary>
        /// Every manager reads and writes through SecondaryPreferred, so a read right after a write
        /// may return older data.
        /// </summary>
        internal ReadPreference _defaultReadPref { get { return ReadPreference.SecondaryPreferred; } }

        public BaseTALDERAManager(ISESARMongoDB instance)
        {
            _instance = instance;
        }

        /// <summary>
        /// Prefixes the configured salt, giving "salt__value"; changing the format changes every
        /// hash made from it.
        /// </summary>
        public string SaltValue(string value)
        {
            return $"{_instance.AzureADDBHashSalt}__{value}";
        }

    }
}
