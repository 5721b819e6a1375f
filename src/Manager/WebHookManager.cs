using MongoDB.Driver;
using SecureExchangesSDK.Models.Transport;
using GarnoNor.Models.Contract;
using GarnoNor.Models.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GarnoNor.Manager
{
    /// <summary>
    /// Class that will handle all the interactions between WebHooks Sending and persistence layer.
    /// </summary>
    public class WebHookManager : BaseTALDERAManager
    {
        #region Members

        /// <summary>
        /// Table name under which the webhooks are saved.
        /// </summary>
        private const string _WebHookTableName = "WebHooks";

        /// <summary>
        /// Max attempts that can be performed when something wrong occured in MongoDB
        /// </summary>
        private const int _NbMaxAttempts = 3;

        #endregion Members

        #region Constructor

        /// <inheritdoc cref="BaseTALDERAManager()"/>
        public WebHookManager(ISESARMongoDB instance) : base(instance) { }

        #endregion Constructor

        #region methods

        /// <summary>
        /// Permits to store a WebHook into db preserved for TALDERANotification service to execute it afterwards.
        /// </summary>
        /// <param name="webHook">The webHook instance to persist.</param>
        /// <returns>An exception in case of occured error; otherwise null.</returns>
        public Exception StoreWebHookToDB(TalderaWebHook webHook)
        {
            // A null hook is returned as an error rather than thrown, matching the other methods
            // of this class.
            if (webHook == null)
            {
                return new ArgumentNullException("Web hook must not be null.");
            }

            int nbAttempts = 0;
            Exception exOccured = null;

            // A null ExecutionDate marks the hook as pending; GetWebHooksNotSent selects on
            // exactly this.
            TalderaWebHookDBObj webHookDBObj = new TalderaWebHookDBObj
            {
                WebHook = webHook,
                CreationDate = DateTime.Now,
                ExecutionDate = null,
                WebHookID = Guid.NewGuid()
            };

            do
            {
                try
                {
                    IMongoDatabase database = GetDataBase();
                    IMongoCollection<TalderaWebHookDBObj> WebHookTable = database.GetCollection<TalderaWebHookDBObj>(_WebHookTableName);
                    // A retry after a write the server did receive could insert a second copy of
                    // the same hook.
                    WebHookTable.InsertOne(webHookDBObj);
                    exOccured = null;
                }
                catch (Exception ex)
                {
                    exOccured = ex;
                }
                finally
                {
                    if (exOccured != null)
                    {
                        Task.Delay(500).Wait();
                    }

                    nbAttempts++;
                }
            } while (exOccured != null && nbAttempts < _NbMaxAttempts);

            return exOccured;
        }

        /// <summary>
        /// Permits to retrieve the list of webhooks not already executed.
        /// </summary>
        /// <returns>A list of webhooks if found; otherwise null.</returns>
        public List<TalderaWebHookDBObj> GetWebHooksNotSent(out Exception exOccured)
        {
            List<TalderaWebHookDBObj> retVal = new List<TalderaWebHookDBObj>();
            exOccured = null;
            int nbAttempts = 0;

            do
            {
                try
                {
                    IMongoDatabase database = this.GetDataBase();

                    // An Eq filter on null also matches documents where the field is missing.
                    FilterDefinition<TalderaWebHookDBObj> filter = Builders<TalderaWebHookDBObj>.Filter.Eq(x => x.ExecutionDate, null);

                    retVal = database
                                        .GetCollection<TalderaWebHookDBObj>(_WebHookTableName)
                                        .Find(filter)
                                        .ToList();
                    exOccured = null;
                }
                catch (Exception ex)
                {
                    exOccured = ex;
                }
                finally
                {
                    if (exOccured != null)
                    {
                        Task.Delay(500).Wait();
                    }

                    nbAttempts++;
                }
            } while (exOccured != null && nbAttempts < _NbMaxAttempts);

            // An empty result becomes null, the same as a failure after all retries, so callers
            // must check exOccured to tell them apart.
            return retVal.Any() ? retVal : null;
        }

        /// <summary>
        /// Permits to udpate the execution date of a webHook in db after being sen to client.
        /// </summary>
        /// <param name="wekHookId">The webHook id against which to update the executed date</param>
        /// <returns>An exception in case of occurred rror; otherwise null.</returns>
        public Exception UpdateExecutionDate(Guid wekHookId)
        {
            if (wekHookId == Guid.Empty)
            {
                // Empty is the only value rejected; an ID that does not exist updates nothing and
                // still returns null.
                return new ArgumentException("Some of the parameters are invalid.");
            }

            int nbAttempts = 0;
            Exception exOccured = null;

            do
            {
                try
                {
                    IMongoDatabase database = GetDataBase();

                    FilterDefinition<TalderaWebHookDBObj> filter = Builders<TalderaWebHookDBObj>.Filter.Eq(x => x.WebHookID, wekHookId);
                    UpdateDefinition<TalderaWebHookDBObj> update = Builders<TalderaWebHookDBObj>.Update.Set(x => x.ExecutionDate, DateTime.Now);

                    // The update's result is not inspected, so zero matched documents count as
                    // success.
                    database.GetCollection<TalderaWebHookDBObj>(_WebHookTableName).UpdateOne(filter, update);
                    exOccured = null;
                }
                catch (Exception ex)
                {
                    exOccured = ex;
                }
                finally
                {
                    if (exOccured != null)
                    {
                        Task.Delay(500).Wait();
                    }

                    nbAttempts++;
                }
            } while (exOccured != null && nbAttempts < _NbMaxAttempts);

            return exOccured;
        }

        #endregion methods
    }
}
