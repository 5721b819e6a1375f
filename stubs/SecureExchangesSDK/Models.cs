// Stand-in for the models of the SecureExchangesSDK (the maker's SDK, never fetched): only the
// members the library reads.
using System;
using System.Collections.Generic;
using SecureExchangesSDK.Models.Entity;

namespace SecureExchangesSDK.Models.Transport
{
    /// <summary>
    /// The shared key and IV of the previous configuration format.
    /// </summary>
    public class Keys
    {
        public byte[] Key { get; set; }
        public byte[] IV { get; set; }
    }

    public class TalderaWebHook
    {
    }
}

namespace SecureExchangesSDK.SecureExchanges
{
    public class SEMessenging
    {
    }
}

namespace SecureExchangesSDK.Models.Messenging
{
    public class StoreManifest
    {
        public RecipientInfo OriginalRecipientInfo { get; set; }
        public List<Recipient> Recipients { get; set; }
        public List<FileMetaData> FilesMetaData { get; set; }
        public List<TrackingRecipient> TrackingRecipientList { get; set; }
    }
}

namespace SecureExchangesSDK.Models.Entity
{
    public class RecipientInfo
    {
        public DateTime CreateOn { get; set; }
        public string Subject { get; set; }
        public string ContactInfo { get; set; }
    }

    public class Recipient
    {
        public string Email { get; set; }
        public string TrackingID { get; set; }
        public string DelRef { get; set; }
    }

    public class FileMetaData
    {
        public string FileHash { get; set; }
        public string RealFileName { get; set; }
    }

    public class TrackingRecipient
    {
        public Guid TrackingID { get; set; }
    }
}
