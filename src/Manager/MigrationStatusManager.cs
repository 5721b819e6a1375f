/*
 * Tracks migration runs in the "MigrationStatus" collection. GetMigrationStatus returns the latest
 * run still in progress, and starts a new one when none exists or the latest is complete.
 * SetMigrationCompleteInStatus closes a run by its MigrationID. Each database step is tried up to
 * three times with a half-second wait after each failure, and failures come back as exceptions
 * rather than being thrown.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using GarnoNor.Models.Data;
using System;
using System.Linq;
using GarnoNor.Models.Contract;

namespace GarnoNor.Manager
{
    public class MigrationStatusManager : BaseTALDERAManager
    {
        private const string _MigrationStatusTableName = "MigrationStatus";
        private const int _NbAttempts = 3;
        
        public MigrationStatusManager(ISESARMongoDB instance) : base(instance)
        {
        }

        /// <summary>
        /// Starts a new migration record with a fresh id. Returns null when all attempts fail, with
        /// the last failure in occuredEx.
        /// </summary>
        private MigrationStatusDBObj AddMigrationStatus(out Exception occuredEx)
        {
            occuredEx = null;
            int attempts = 0;
            
            do
            {
                try
                { 
                    var db = GetDataBase(_defaultReadPref);

                    var dbObj = new MigrationStatusDBObj()
                    {
                        MigrationComplete = false,
                        StartMigration = DateTime.UtcNow,
                        MigrationID = Guid.NewGuid(),
                        EndMigration = null
                    };

                    db.GetCollection<MigrationStatusDBObj>(_MigrationStatusTableName).InsertOne(dbObj);
                    occuredEx = null;
                    // Returning here still runs the finally block; occuredEx is null there, so the
                    // wait is skipped.
                    return dbObj;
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
            } while (occuredEx != null && attempts < _NbAttempts);

            return null;
        }

        public MigrationStatusDBObj GetMigrationStatus(out Exception occuredEx)
        {
            occuredEx = null;
            MigrationStatusDBObj status = null;
            int attempts = 0;

            do
            {
                try
                {
                    var db = GetDataBase(_defaultReadPref);

                    // Picks the run with the latest StartMigration. FirstOrDefault gives null when
                    // the collection is empty.
                    status = db.GetCollection<MigrationStatusDBObj>(_MigrationStatusTableName).Find(x => x.Id != null).SortByDescending(x => x.StartMigration).FirstOrDefault();

                    occuredEx = null;

                    if (status == null || status.MigrationComplete)
                    {
                        // AddMigrationStatus retries on its own, so a failing insert can be tried
                        // up to nine times: three inner tries for each of three outer passes, and
                        // each outer pass repeats the Find. Its out exception is what keeps the
                        // outer loop going.
                        status = AddMigrationStatus(out occuredEx);
                    }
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
            } while (occuredEx != null && attempts < _NbAttempts);

            return status;
        }

        /// <summary>
        /// An empty id is rejected before any database call. The update stamps EndMigration with
        /// local time, while StartMigration is stored in UTC. An id that matches no record is not
        /// an error: UpdateOne changes nothing and null is returned.
        /// </summary>
        public Exception SetMigrationCompleteInStatus(bool migrationComplete, Guid migrationID)
        {
            Exception exOccured = null;

            if (migrationID.Equals(Guid.Empty))
            {
                return new ArgumentException("Migration ID cannot be empty.");
            }
  
            int iIndexTry = 0;

            do
            {
                try
                {
                    var odb = GetDataBase(_defaultReadPref);
                    var update = Builders<MigrationStatusDBObj>.Update.Set(x => x.MigrationComplete, migrationComplete).Set(x=>x.EndMigration, DateTime.Now);
                    odb.GetCollection<MigrationStatusDBObj>(_MigrationStatusTableName).UpdateOne(x => x.MigrationID == migrationID, update);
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
                        System.Threading.Tasks.Task.Delay(500).Wait();
                    }

                    iIndexTry++;
                }
            }
            while (exOccured != null && iIndexTry < _NbAttempts);

            return exOccured;
        }
    }
}
