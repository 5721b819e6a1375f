/*
 * Stored record holding a store manifest, a body byte array with its IV, a creation date and a
 * hash.
 */
using SecureExchangesSDK.Models.Messenging;
using System;

namespace GarnoNor.Models.Data
{
    public class StoreManifestDBObj : BaseMongoObject
    {
        public StoreManifest StoreManifest { get; set; }
        public byte[] Body { get; set; }
        public byte[] BodyIV { get; set; }
        public DateTime CreateDate { get; set; }
        public string StoreHash { get; set; }
    }
}
