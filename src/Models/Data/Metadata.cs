/*
 * File metadata holding an encryption flag, the real file name and an IV.
 */
namespace GarnoNor.Models.Data
{
    public class Metadata
    {
        public bool IsEncrypted { get; set; }
        public string RealFileName { get; set; }
        public byte[] IV { get; set; }
    }
}
