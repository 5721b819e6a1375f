using MongoDB.Driver;
using GarnoNor.Config;
using System;

namespace GarnoNor.Helpers
{
    /// <summary>
    /// Class that will expose methods that could be called to check whether an error occurred is a DB related one.
    /// </summary>
    public static class ErrorHelper
    {
        /// <summary>
        /// Permits to check whether the occurred exception is a mongo related one or not.
        /// </summary>
        /// <param name="ex">The exception to check.</param>
        /// <returns>True if it's a mongo error; otherwise false.</returns>
        public static bool IsMongoException(Exception ex)
        {
            return ex != null && ex is MongoException;
        }

        /// <summary>
        /// Permits to check whether the exception is a DB communication related one or not.
        /// </summary>
        /// <param name="ex">The exception to check.</param>
        /// <returns>true if it's a DB communication related exception; otherwise false.</returns>
        public static bool IsDBCommunicationException(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            // Only connection, configuration and authentication failures count as communication
            // errors; other Mongo errors, such as write or query errors, return false.
            return ex is MongoConnectionException || ex is MongoConfigurationException || ex is MongoAuthenticationException;
        }

        /// <summary>
        /// Locker object to lock/unlock on definition for thread safety.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Permits to assign the ignore / fallback based on the occurred exception.
        /// </summary>
        /// <param name="instance">The configuration instance to update</param>
        /// <param name="ignoreDB">The ignore database value to be set.</param>
        /// <param name="fallbackEngaged">The fallback engaged value to be set.</param>
        public static void SetIgnoreDatabase(BaseTALDERAConfig instance, bool ignoreDB, bool fallbackEngaged = false)
        {
            // Both flags are set under one lock so that other writers taking this lock never leave
            // them half-updated; readers that do not take the lock get no such guarantee.
            lock (_lock)
            {
                // A null instance throws NullReferenceException here.
                instance.IgnoreDatabase = ignoreDB;
                instance.FallbackEngaged = fallbackEngaged;
            }
        }
    }
}
