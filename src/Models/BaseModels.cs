/*
 * Holds the encrypted store that CacheManager decrypts: Base64 RSA-encrypted Key and IV, plus the
 * encrypted Messages. Also pairs a Graph user with a plan id.
 */
namespace GarnoNor.Models
{
    public class MessengingListStore
    {
        public string Key { get; set; }
        public string IV { get; set; }
        public string Messages { get; set; }
    }

    public class PlanUser
    {
        public Microsoft.Graph.User User { get; set; }
        public string PlanId { get; set; }
        
        public PlanUser() { }
        public PlanUser(Microsoft.Graph.User user, string planId)
        {
            User = user;
            PlanId = planId;
        }
    }
}
