/*
 * Assigns explicit numbers 1 to 14 to event identifiers, so each member keeps its number when
 * members are reordered or inserted.
 */
using System;

namespace GarnoNor.Models.Enum
{
    public enum TALDERAEventID
    {
        PerformReceived = 1,

        ReadMessage = 2,

        FileDownload = 3,

        DownloadMessageFile = 4,

        EncryptFileLocaly = 5,

        Start = 6,

        GetMessage = 7,

        DecryptTrackingRecipientList = 8,

        PrepareRestoreRequest = 9,

        SendRestoreRequest = 10,

        UpdateTALDERA = 11,

        AzureADSync = 12,

        CacheControl = 13,

        MigrationToDB = 14
    }
}
