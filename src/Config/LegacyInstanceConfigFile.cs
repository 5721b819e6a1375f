/*
 * Reads instance configurations saved in an older encryption format, in which a key and IV are
 * stored as JSON in se.key next to the instances file, and se.key is RSA-encrypted with a machine
 * key container named from the service assembly's GUID. Load holds a lock, calls the base loader,
 * and clears the cached keys and any key-file error in a finally block, so each load reads the key
 * file again. The OpenOtherFormat override reads and decrypts the key file the first time it is
 * needed, caches either the keys or the failure, and decrypts values with them. After loading,
 * se.key is wiped and deleted only when the load reported no file or rewrite error and no
 * CryptedConfig property still holds an unprotected value.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SecureExchangesSDK.Helpers;
using SecureExchangesSDK.Models.Transport;
using GarnoNor.Helper;

namespace GarnoNor.Config
{
    /// <summary>
    /// Reads the configurations saved by the versions of TALDERA prior to the
    /// protection of Windows: a shared key saved in the file se.key in the
    /// folder of the instances file, encrypted with the machine protection of
    /// a RSA key container prefixed with the GUID of the service assembly.
    /// </summary>
    public class LegacyInstanceConfigFile : InstanceConfigFile
    {
        #region " Public interface "

        /// <summary>
        /// The name under which the Windows key container is saved.
        /// </summary>
        public static string GetKeyContainerName( Assembly serviceAssembly )
        {
            // A null assembly is rejected before any reflection is done on it.
            if( serviceAssembly == null )
            {
                throw new ArgumentNullException( "serviceAssembly" );
            }

            // Only a GuidAttribute declared on the assembly itself counts, since inherit is false.
            object[] attributes = serviceAssembly.GetCustomAttributes( typeof( System.Runtime.InteropServices.GuidAttribute ),
                                                                       false );
            if( attributes == null || attributes.Length == 0 )
            {
                throw new InvalidOperationException( "The service assembly has no GUID attribute." );
            }

            // The GUID followed by "_TALDERA" is the container name.
            return ((System.Runtime.InteropServices.GuidAttribute) attributes[ 0 ]).Value + _KeyContainerSuffix;
        }

        /// <summary>
        /// Reads the instances file and the key file of the previous encryption
        /// format.
        /// </summary>
        public override InstanceConfigLoadResult Load()
        {
            // The lock keeps concurrent loads from sharing or clearing each other's cached keys
            // and error.
            lock( _loadLock )
            {
                try
                {
                    InstanceConfigLoadResult result = base.Load();

                    // This runs after base.Load so it can inspect the result, and it never throws,
                    // so the result is still returned when removal fails.
                    RemoveKeyFileIfUnused( result );

                    return result;
                }
                finally
                {
                    // Clearing both fields means keys are not kept in memory after a load, and the
                    // next load reads se.key again instead of reusing an earlier failure.
                    _keys      = null;
                    _keysError = null;
                }
            }
        }

        #endregion


        #region " Protected methods "

        protected override string OpenOtherFormat( string cryptedConfig, out Exception error )
        {
            error = null;

            try
            {
                // When both fields are null the key file has not been tried yet. After one
                // attempt, later values in the same load reuse the keys or the recorded failure.
                if( _keys == null && _keysError == null )
                {
                    try
                    {
                        _keys = ReadKeyFile();
                    }
                    catch( Exception ex )
                    {
                        _keysError = ex;
                    }
                }

                if( _keysError != null )
                {
                    // A key-file failure is reported separately for every value that needs the old
                    // format.
                    error = NewOpenError( DescribeCause( _keysError ) );
                    return null;
                }

                string json = CryptoHelper.DecryptStringFromBase64( cryptedConfig,
                                                                    _keys.Key,
                                                                    _keys.IV );
                // A value that decrypts to null or empty text counts as a failure, not as an empty
                // configuration.
                if( string.IsNullOrEmpty( json ) )
                {
                    error = NewOpenError( "the value opens to an empty content" );
                    return null;
                }

                return json;
            }
            catch( Exception ex )
            {
                // Any decryption failure is returned through error with a null result instead of
                // being thrown.
                error = NewOpenError( DescribeCause( ex ) );
                return null;
            }
        }

        protected virtual string DecryptKeyFile( byte[] encryptedKeys )
        {
            // The container name is computed on every call. A null assembly or a missing GUID
            // throws here, and OpenOtherFormat records that exception as the key-file error.
            return CryptoHelper.RSADencryptWhitKeyContainerFromMachineKeysToString( encryptedKeys,
                                                                                    GetKeyContainerName( _serviceAssembly ) );
        }

        #endregion
        #region " Private methods "

        private Keys ReadKeyFile()
        {
            if( !File.Exists( _keyFilePath ) )
            {
                throw new FileNotFoundException( "The key file se.key was not found." );
            }

            // The file holds base64 text. Text that is not valid base64 makes FromBase64String
            // throw a FormatException, which OpenOtherFormat records.
            byte[] ciphered  = Convert.FromBase64String( File.ReadAllText( _keyFilePath ) );
            string keyString = DecryptKeyFile( ciphered );

            Keys keys = JsonConvert.DeserializeObject<Keys>( keyString );
            // Both Key and IV are required. A JSON null, or a document that lacks either of them,
            // is rejected.
            if( keys == null || keys.Key == null || keys.IV == null )
            {
                throw new InvalidDataException( "The key file se.key does not contain a key and an IV." );
            }

            return keys;
        }

        private void RemoveKeyFileIfUnused( InstanceConfigLoadResult result )
        {
            try
            {
                if( !File.Exists( _keyFilePath ) )
                {
                    return;
                }

                // A missing result, a missing instances file, or a file or rewrite error leaves it
                // unclear whether old values remain.
                if( result == null || !result.FileExists ||
                    result.FileError != null || result.RewriteError != null )
                {
                    return; // unable to tell, the key file is kept
                }

                if( InstancesFileHasLegacyValue() )
                {
                    return; // a value still uses the previous encryption format
                }

                // WipeAndDelete returns its failure instead of throwing it, so both outcomes are
                // logged here.
                Exception error = AtomicFileHelper.WipeAndDelete( _keyFilePath );
                if( error == null )
                {
                    Log( "The key file of the previous encryption format (se.key) was removed, it is no longer used." );
                }
                else
                {
                    Log( "Unable to remove the key file of the previous encryption format (se.key). " +
                         error.GetType().Name + ": " + error.Message );
                }
            }
            catch( Exception ex )
            {
                Log( "Unable to remove the key file of the previous encryption format (se.key). " +
                     ex.GetType().Name + ": " + ex.Message );
            }
        }

        private bool InstancesFileHasLegacyValue()
        {
            try
            {
                JContainer root;
                // The instances file is read again here, independently of base.Load, to see what
                // it now contains on disk.
                using( StringReader textReader = new StringReader( File.ReadAllText( _instancesFilePath ) ) )
                using( JsonTextReader jsonTextReader = new JsonTextReader( textReader ) )
                {
                    // Without DateParseHandling.None, a date-like string would become a Date
                    // token, skip the string check below, and keep the key file.
                    jsonTextReader.DateParseHandling = DateParseHandling.None;
                    // Comments are ignored. A root that is a bare value, not an object or array,
                    // gives null from the cast.
                    root = JToken.ReadFrom( jsonTextReader,
                                            new JsonLoadSettings { CommentHandling = CommentHandling.Ignore,
                                                                   LineInfoHandling = LineInfoHandling.Ignore } ) as JContainer;
                }

                if( root == null )
                {
                    return true; // not a JSON container, the key file is kept
                }

                // Every nesting level is searched, and property names are matched
                // case-insensitively, so "cryptedconfig" inside an array of objects also counts.
                foreach( JToken descendant in root.DescendantsAndSelf() )
                {
                    JProperty property = descendant as JProperty;
                    if( property != null &&
                        string.Equals( property.Name, _CryptedConfigProperty, StringComparison.OrdinalIgnoreCase ) )
                    {
                        JToken token = property.Value;
                        // JSON null values are skipped like absent ones.
                        if( token != null && token.Type != JTokenType.Null )
                        {
                            if( token.Type == JTokenType.String )
                            {
                                string text = (string) token;
                                // Only empty strings and strings that
                                // ConfigProtectionHelper.IsProtected accepts are skipped. Any
                                // other string, number or object keeps the key file.
                                if( string.IsNullOrEmpty( text ) || ConfigProtectionHelper.IsProtected( text ) )
                                {
                                    continue;
                                }
                            }
                            return true; // a value without the protection of Windows, it may be the previous format
                        }
                    }
                }

                return false;
            }
            catch( Exception )
            {
                // A read or parse failure of the instances file also keeps the key file.
                return true; // unable to tell, the key file is kept
            }
        }

        private static string DescribeCause( Exception ex )
        {
            // a JSON error message may quote the content, only its type is kept
            return ex is JsonException ? ex.GetType().Name
                                       : ex.GetType().Name + ": " + ex.Message;
        }

        private static Exception NewOpenError( string cause )
        {
            // For example, a missing se.key gives the cause "FileNotFoundException: The key file
            // se.key was not found.".
            return new InvalidOperationException( "The configuration was saved with the previous encryption format and cannot be opened: " +
                                                  "the file " + KeyFileName + " or its machine key is missing, " +
                                                  "is not accessible for the account running TALDERA, or does not match this configuration (" + cause + ")." );
        }

        private void Log( string message )
        {
            // The log callback is optional.
            if( _log == null )
            {
                return;
            }
            try
            {
                // Exceptions from the callback are swallowed, so logging cannot break Load or the
                // key-file removal.
                _log( message );
            }
            catch( Exception )
            {
            }
        }

        #endregion


        #region " Constructors "

        public LegacyInstanceConfigFile( string                  filePath,
                                         ConfigJsonValidator     validator,
                                         Assembly                serviceAssembly,
                                         Action<string>          log ) : base( filePath, validator )
        {
            _instancesFilePath = filePath;
            // se.key sits beside the instances file. For example, C:\svc\instances.json gives
            // C:\svc\se.key, and a relative path is first resolved against the current directory.
            _keyFilePath       = Path.Combine( Path.GetDirectoryName( Path.GetFullPath( filePath ) ), KeyFileName );
            // A null assembly is accepted here and only fails later, when the key file is
            // decrypted.
            _serviceAssembly   = serviceAssembly;
            _log               = log;
        }

        #endregion


        #region " Attributes "

        public const string KeyFileName           = "se.key";

        /// <summary>
        /// This suffix is appended to the assembly GUID to form the container name.
        /// </summary>
        private const string _KeyContainerSuffix  = "_TALDERA";
        /// <summary>
        /// This property name is searched for in the instances file when deciding whether se.key is
        /// still needed.
        /// </summary>
        private const string _CryptedConfigProperty = "CryptedConfig";

        private readonly string    _instancesFilePath;
        private readonly string    _keyFilePath;
        private readonly Assembly  _serviceAssembly;
        private readonly Action<string> _log;

        /// <summary>
        /// These two fields cache the key-file outcome for one load. At most one of them is set
        /// after the first attempt.
        /// </summary>
        private Keys      _keys;
        private Exception _keysError;

        private readonly object _loadLock = new object();
        #endregion


        #region " Properties "

        public string KeyFilePath
        {
            get { return _keyFilePath; }
        }

        #endregion
    }
}
