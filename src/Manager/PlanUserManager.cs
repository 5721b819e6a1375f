/*
 * Stores plan membership records in the PlanUsers MongoDB collection. Each user object is
 * serialized to JSON and encrypted with the instance DBKey under a fresh random 16-byte IV. It is
 * kept beside the plan id and a salted SHA-512 hash of the normalized email. That hash is the
 * lookup key the write side builds, so UpdatePlanUserPlanId can find a record without decrypting
 * anything, while GetAllPlanUsers reads every record back through UserFactory. Every database call
 * runs in the same retry loop: up to three attempts, a 500 ms wait after each failed one, and the
 * last exception returned rather than thrown.
 */
using MongoDB.Driver;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using SecureExchangesSDK.Helpers;
using GarnoNor.Models;
using GarnoNor.Models.Data;
using GarnoNor.Models.Contract;
using GarnoNor.Factory;
using Newtonsoft.Json;

namespace GarnoNor.Manager
{
    public class PlanUserManager : BaseTALDERAManager
    {
        const string PlanUsersTableName = "PlanUsers";
        /// <summary>
        /// Shared attempt cap for every retry loop here; with three failures the caller waits about
        /// 1.5 s in total, because the delay also runs after the last attempt.
        /// </summary>
        const int _nbMaxAttempts = 3;


        public PlanUserManager(ISESARMongoDB instance):base(instance)
        {
        }

        /// <summary>
        /// Method to get all plan users
        /// </summary>
        /// <param name="ex">excetpiion</param>
        /// <returns>list of user in plan</returns>
        public List<PlanUser> GetAllPlanUsers(out Exception ex)
        {
            // Declared outside the retry loop so the list returned after the loop is this one,
            // empty when the read never succeeded.
            List<PlanUser> returnedPlanUsers = new List<PlanUser>();
            var nbAttempts = 0;
            ex = null;
            do
            {
                try
                {
                    var planUserColls = GetDataBase(_defaultReadPref).GetCollection<PlanUserDBObj>(PlanUsersTableName);
                    var result = planUserColls.Find(Builders<PlanUserDBObj>.Filter.Empty).ToList();

                    result.ForEach(user =>
                    {
                        if (user != null)
                        {
                            // A record that fails to convert is logged with its id and skipped, so
                            // one bad record neither fails the read nor triggers a retry.
                            try
                            {
                                returnedPlanUsers.Add(UserFactory.CreateUserFromDB(_instance, user));
                            }
                            catch (Exception e) 
                            {
                                LogManager log = new LogManager(_instance);
                                log.AddLogToDB($"exception GetAllPlanUsers for userid {user.Id} : {e.Message}");
                            }
                        }
                    }
                    );
                    ex = null;
                }
                catch (Exception e)
                {
                    // Setting ex here both keeps the loop going and reaches the caller through the
                    // out parameter; after three failures the caller gets an empty list with ex
                    // non-null.
                    ex = e;
                }
                finally
                {
                    if (ex != null) System.Threading.Tasks.Task.Delay(500).Wait();
                    nbAttempts++;
                }
            }
            while (ex != null && nbAttempts < _nbMaxAttempts);
            return returnedPlanUsers;
        }

        /// <summary>
        /// Method to add plan User in DB
        /// </summary>
        /// <param name="planUser">plan user to add</param>
        /// <returns>exception</returns>
        public Exception AddPlanUser(PlanUser planUser)
        {
            // Argument rejections are returned, not thrown, matching the method's
            // exception-as-result contract.
            if(planUser == null)
                return new ArgumentNullException("Plan user cannot be null.");

            Exception occuredEx = null;
            int attempt = 0;
            PlanUserDBObj userToInsert;

            // A new IV per record is stored in the IV field next to the ciphertext, because
            // decrypting CryptedUser needs that exact IV together with DBKey.
            var userIv = CryptoHelper.GenerateSecureRandomByteArray(16);
            try
            {
                userToInsert = new PlanUserDBObj
                {
                    CryptedUser = CryptoHelper.EncryptStringToB64(JsonConvert.SerializeObject(planUser.User), _instance.DBKey, userIv),
                    PlanId = planUser.PlanId,
                    EmailHash = CryptoHelper.GetSHA512HashOfString(SaltValue(planUser.User.Mail.Trim().ToLower())),
                    IV = userIv
                };
            }
            catch (Exception ex)
            {
                return ex;
            }
            // Only the insert is retried; the document built above is reused unchanged, so every
            // attempt writes the same IV and ciphertext.
            do
            {
                try 
                {
                    var planUserColls = GetDataBase(_defaultReadPref).GetCollection<PlanUserDBObj>(PlanUsersTableName);
                    planUserColls.InsertOne(userToInsert);

                    occuredEx = null;
                }
                catch (Exception e) 
                {
                    occuredEx = e;
                }
                finally 
                {
                    if(occuredEx != null)
                        System.Threading.Tasks.Task.Delay(500).Wait();
                    attempt++;
                }
                
            }while (occuredEx != null && attempt < _nbMaxAttempts);

            return occuredEx;
        }


        /// <summary>
        /// Method to update plan user
        /// </summary>
        /// <param name="planId">plan id to set</param>
        /// <param name="email">email user</param>
        public Exception UpdatePlanUserPlanId(string planId, string email)
        {
            if (string.IsNullOrEmpty(planId) || string.IsNullOrEmpty(email))
                return new ArgumentNullException("Plan Id and email cannot be null or empty.");

            Exception occuredEx = null;
            int attempt = 0;
            do
            {
                try
                {
                    // Must match the normalization and hashing in AddPlanUser exactly, or the
                    // filter finds no record.
                    var emailHash = CryptoHelper.GetSHA512HashOfString(SaltValue(email.Trim().ToLower()));
                    var database = GetDataBase(_defaultReadPref);
                    var filter = Builders<PlanUserDBObj>.Filter.Eq(x=> x.EmailHash, emailHash);
                    var update = Builders<PlanUserDBObj>.Update.Set( x => x.PlanId, planId);
                    // UpdateOne changes at most the first document with this hash, and a hash with
                    // no match raises no exception, so the method returns null in that case too.
                    database.GetCollection<PlanUserDBObj>(PlanUsersTableName).UpdateOne(filter, update);

                    occuredEx = null;
                }
                catch (Exception e)
                {
                    occuredEx = e;
                }
                finally
                {
                    if(occuredEx != null) System.Threading.Tasks.Task.Delay(500).Wait();
                    attempt++;
                }
                
            } while (occuredEx != null && attempt < _nbMaxAttempts);

            return occuredEx;

           
        }
    }
}
