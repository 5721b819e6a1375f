/*
 * Rebuilds a PlanUser from its database record. It passes CryptedUser, the instance DBKey and the
 * record IV to CryptoHelper.DecryptStringFromBase64, deserializes the result as a Graph User and
 * copies PlanId.
 */
using Microsoft.Graph;
using Newtonsoft.Json;
using SecureExchangesSDK.Helpers;
using GarnoNor.Models;
using GarnoNor.Models.Contract;
using GarnoNor.Models.Data;

namespace GarnoNor.Factory
{
	public static class UserFactory
	{
		public static PlanUser CreateUserFromDB(ISESARMongoDB instance, PlanUserDBObj dbUser)
		{
			PlanUser user = new PlanUser();
			string rawUser = CryptoHelper.DecryptStringFromBase64(dbUser.CryptedUser, instance.DBKey, dbUser.IV);
			user.User = JsonConvert.DeserializeObject<User>(rawUser);
			user.PlanId = dbUser.PlanId;

			return user;
		}
	}
}
