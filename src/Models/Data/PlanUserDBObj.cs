/*
 * Stored record holding crypted user data with its IV, a plan id and an email hash.
 */
namespace GarnoNor.Models.Data
{
    public class PlanUserDBObj : BaseMongoObject
    {
        public string CryptedUser { get; set; }
        public string PlanId { get; set; }
        public string EmailHash { get; set; }
        public byte[] IV { get; set; }
    }
}
