/*
 * Writes and queries log entries in the "Logs" collection and ensures there is an index on their
 * creation date. Each method tries its database work up to three times and reports the last
 * failure as a return value or out parameter rather than throwing. CacheManager and
 * CreateDefaultIndexes write their messages through AddLogToDB.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Bson.Serialization.Serializers;
using GarnoNor.Models.Data;
using GarnoNor.Models.Contract;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarnoNor.Manager
{
    public class LogManager : BaseTALDERAManager
    {
        private const string _LogTableName = "Logs";
        private const int _NbMaxAttempts = 3;

        public LogManager(ISESARMongoDB instance) : base(instance)
        {
        }

        /// <summary>
        /// A null or empty message returns an ArgumentNullException without touching the database.
        /// The same log object is inserted on each retry, with no wait between attempts, and the
        /// result is null once an insert succeeds.
        /// </summary>
        public Exception AddLogToDB(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return new ArgumentNullException($"No message was sent to the {nameof(AddLogToDB)}");
            }

            LogDBObj log = new LogDBObj()
            {
                CreateDate = DateTime.Now,
                Message = message
            };

            int attempts = 0;
            Exception lastExc = null;

            do
            {
                try
                {
                    var db = GetDataBase(_defaultReadPref);

                    db.GetCollection<LogDBObj>(_LogTableName).InsertOne(log);

                    lastExc = null;
                }
                catch (Exception ex)
                {
                    lastExc = ex;
                }
                finally { attempts++; }
            } while (lastExc != null && attempts < _NbMaxAttempts);

            return lastExc;
        }

        public List<LogDBObj> GetLogsByDateTimeAndMsg(DateTime date, DateTime endDate, string msg, out Exception occuredEx)
        {
            List<LogDBObj> returnList = new List<LogDBObj>();

            occuredEx = null;

            // Only the exact extremes can fail this test, since no DateTime lies outside them.
            // Such input returns an empty list with the exception set.
            if (date <= DateTime.MinValue || date >= DateTime.MaxValue || endDate <= DateTime.MinValue || endDate >= DateTime.MaxValue)
            {
                occuredEx = new Exception($"Dates must be greater than {DateTime.MinValue} and smaller than {DateTime.MaxValue} ");

                return returnList;
            }

            int attempts = 0;
            
            do
            {
                try
                {
                    var db = GetDataBase(_defaultReadPref);

                    var query = db.GetCollection<LogDBObj>(_LogTableName);

                    // CreateDate must lie in the half-open range from date up to, but not
                    // including, endDate, so a log created exactly at endDate is left out. msg is
                    // applied as a case-insensitive regular expression that may match anywhere in
                    // Message, so a character such as a dot matches any character.
                    var filter = Builders<LogDBObj>.Filter.Gte(x => x.CreateDate, date)
                        & Builders<LogDBObj>.Filter.Lt(x => x.CreateDate, endDate) 
                        & Builders<LogDBObj>.Filter.Regex(x => x.Message, new BsonRegularExpression(msg, "i"));

                    returnList = query.Find(filter).ToList();

                    occuredEx = null;

                }
                catch(Exception ex)
                {
                    occuredEx = ex;
                }
                finally
                {
                    attempts++;
                }
            }
            while (occuredEx != null && attempts < _NbMaxAttempts);

            return returnList;
        }

        /// <summary>
        /// Looks for an existing index named "CreateDate" and, only when there is none, logs a
        /// message and creates an ascending CreateDate index. Returns null on success and waits
        /// half a second before each retry.
        /// </summary>
        public Exception CreateDefaultIndexes()
        {
            Exception occuredEx = null;
            int attempts = 0;

            do
            {
                try
                {
                    var db = GetDataBase(_defaultReadPref);

                    var indexes = db.GetCollection<LogDBObj>(_LogTableName).Indexes.List().ToList();

                    if (indexes != null)
                    {
                        if (!indexes.Any(item => item["name"] == "CreateDate"))
                        {
                            AddLogToDB("Create logs index.");

                            var key = Builders<LogDBObj>.IndexKeys.Ascending("CreateDate");
                            var option = new CreateIndexOptions { Name = "CreateDate" };
                            var index = new CreateIndexModel<LogDBObj>(key, option);

                            db.GetCollection<LogDBObj>(_LogTableName).Indexes.CreateOne(index);
                        }

                    }

                    // Also cleared when a retry finds the index that an earlier attempt created.
                    occuredEx = null;
                }
                catch (Exception ex)
                {
                    occuredEx = ex;                   
                }
                finally
                {
                    if (occuredEx != null)
                    {
                        System.Threading.Tasks.Task.Delay(500).Wait();
                    }

                    attempts++;
                }

            } while (occuredEx != null && attempts < _NbMaxAttempts);

            return occuredEx;
        }
    }
}
