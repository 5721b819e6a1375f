/*
 * Keeps a JSON array of named instance configurations in one file, with each configuration held in
 * a CryptedConfig string made by ConfigProtectionHelper. Load opens every element from clear JSON,
 * the protected format or another format, checks it with the optional validator, and writes the
 * array back when any valid element was not yet protected. AddOrUpdate validates, protects and
 * inserts or replaces one element by name. Both methods hold the same lock, let AtomicFileHelper
 * recover an interrupted write before reading, and read the file back after writing to compare it
 * byte for byte. Their failures come back in the returned values instead of being thrown.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarnoNor.Helper;

namespace GarnoNor.Config
{
    /// <summary>
    /// Validates the JSON configuration of an instance. Returns null when the
    /// configuration is valid, otherwise the problem found.
    /// </summary>
    public delegate Exception ConfigJsonValidator( string configJson );


    /// <summary>
    /// Reads and writes the instances file, protecting the configuration of
    /// each instance with the user or the machine protection of Windows.
    /// </summary>
    public class InstanceConfigFile
    {
        /// <summary>
        /// A null validator is allowed: Validate then accepts every configuration, so only
        /// emptiness and protection can fail an entry.
        /// </summary>
        public InstanceConfigFile( string filePath, ConfigJsonValidator validator )
        {
            if( string.IsNullOrEmpty( filePath ) )
            {
                throw new ArgumentNullException( "filePath" );
            }

            _filePath  = filePath;
            _validator = validator;
        }


        #region " Public interface "

        /// <summary>
        /// Reads the instances file. When a configuration is saved in clear
        /// or uses another encryption format, the file is written back
        /// protected.
        /// </summary>
        public virtual InstanceConfigLoadResult Load()
        {
            // The lock belongs to this object, so Load and AddOrUpdate on the same instance never
            // interleave, but two objects on the same path are not serialized by it.
            lock( _lock )
            {
                InstanceConfigLoadResult result = new InstanceConfigLoadResult();

                try
                {
                    // IsCompleteInstanceFile lets the helper treat a file as complete only when
                    // TryReadFile accepts it. A recovery problem is recorded and loading
                    // continues.
                    result.RecoveryError = AtomicFileHelper.RecoverInterruptedWrite( _filePath,
                                                                                     IsCompleteInstanceFile );

                    if( !File.Exists( _filePath ) )
                    {
                        // A missing file is not an error: FileExists stays false and Entries is
                        // empty.
                        return result;
                    }
                    result.FileExists = true;

                    JArray root;
                    Exception fileError = TryReadFile( _filePath, out root );
                    if( fileError != null )
                    {
                        result.FileError = fileError;          // the instances start empty
                        return result;
                    }

                    bool rewriteNeeded = false;

                    // An entry is added for every array element before that element is checked, so
                    // Entries[i] matches root[i], including elements that fail to open.
                    for( int index = 0; index < root.Count; index++ )
                    {
                        InstanceConfigEntry entry = new InstanceConfigEntry();
                        result.Entries.Add( entry );

                        JObject item = root[ index ] as JObject;
                        if( item == null )
                        {
                            entry.OpenError = new InvalidDataException( "The instance entry is not a JSON object." );
                            continue;
                        }

                        entry.Name = ReadString( item, _NameProperty );

                        // A non-null Config value takes precedence over CryptedConfig. For
                        // example, an item with both an object Config and a CryptedConfig string
                        // is read as clear, and once it is reprotected its CryptedConfig is
                        // replaced by the new value.
                        JToken clearConfig = item.GetValue( _ConfigProperty, StringComparison.OrdinalIgnoreCase );
                        string cryptedConfig = ReadString( item, _CryptedConfigProperty );

                        if( clearConfig != null && clearConfig.Type != JTokenType.Null )
                        {
                            entry.SourceFormat = InstanceConfigFormat.Clear;
                            if( clearConfig.Type == JTokenType.Object )
                            {
                                // The object is serialized again without indentation, so
                                // ConfigJson is compact JSON rather than the exact text in the
                                // file.
                                OpenEntry( entry,
                                           clearConfig.ToString( Formatting.None ),
                                           null );
                            }
                            else
                            {
                                entry.OpenError = new InvalidDataException( "The Config property is not a JSON object." );
                            }
                        }
                        else if( ConfigProtectionHelper.IsProtected( cryptedConfig ) )
                        {
                            entry.SourceFormat = InstanceConfigFormat.Protected;
                            Exception openError;
                            string json = ConfigProtectionHelper.Unprotect( cryptedConfig, out openError );
                            OpenEntry( entry, json, openError );
                        }
                        else if( !string.IsNullOrEmpty( cryptedConfig ) )
                        {
                            entry.SourceFormat = InstanceConfigFormat.Other;
                            Exception openError;
                            string json = TryOpenOtherFormat( cryptedConfig, out openError );
                            OpenEntry( entry, json, openError );
                        }
                        else
                        {
                            entry.SourceFormat = InstanceConfigFormat.Empty;
                            entry.OpenError = new InvalidDataException( "The instance has no configuration." );
                        }

                        // Only an entry that opened and passed validation, and was not read from
                        // the protected format, is protected again; entries with an OpenError stay
                        // in the file as they are.
                        if( entry.ConfigJson != null &&
                            entry.SourceFormat != InstanceConfigFormat.Protected )
                        {
                            Exception protectError;
                            string protectedConfig = ProtectAndVerify( entry.ConfigJson,
                                                                       out protectError );

                            if( protectedConfig != null )
                            {
                                // The array element is replaced in place, so every other element,
                                // including ones that failed to open, keeps its position in the
                                // rewritten file.
                                item = BuildProtectedItem( item,
                                                           entry.Name,
                                                           protectedConfig );
                                root[ index ] = item;
                                rewriteNeeded = true;
                            }
                            else
                            {
                                entry.ProtectError = protectError; // the instance is still available
                            }
                        }
                    }

                    // The file is written once, after all elements are handled, and only when at
                    // least one element was replaced.
                    if( rewriteNeeded )
                    {
                        // These exact bytes are written and then compared with what is read back
                        // from disk.
                        byte[] content = _Utf8NoBom.GetBytes( root.ToString( Formatting.None ) );

                        Exception writeError = AtomicFileHelper.WriteAllBytes( _filePath,
                                                                               content,
                                                                               true );
                        if( writeError == null )
                        {
                            writeError = VerifyFileContent( content );
                        }

                        if( writeError == null )
                        {
                            result.FileRewritten = true;

                            // A leftover copy with ReplacedSuffix means the previous file could
                            // not be removed. The error overwrites any earlier RecoveryError,
                            // while FileRewritten stays true.
                            if( File.Exists( _filePath + AtomicFileHelper.ReplacedSuffix ) )
                            {
                                result.RecoveryError = new IOException( "The copy of the replaced instances file could not be erased, it will be erased at the next start." );
                            }
                        }
                        else
                        {
                            // The entries opened in memory are still returned even though the file
                            // was not updated.
                            result.RewriteError = writeError;
                        }
                    }

                    return result;
                }
                catch( Exception ex )
                {
                    result.FileError = ex; // a problem anyway does not stop the service starting
                    return result;
                }
            }
        }

        /// <summary>
        /// Adds or updates an instance, protecting its configuration.
        /// Returns null on success or the problem occurred.
        /// </summary>
        public Exception AddOrUpdate( string name, string configJson )
        {
            lock( _lock )
            {
                try
                {
                    // Bad arguments are returned instead of thrown, like every other failure of
                    // this method.
                    if( string.IsNullOrEmpty( name ) )
                    {
                        return new ArgumentNullException( "name" );
                    }
                    if( string.IsNullOrEmpty( configJson ) )
                    {
                        return new ArgumentNullException( "configJson" );
                    }

                    // Validation runs before the file is touched, so a rejected configuration
                    // leaves the file unchanged and skips the recovery step.
                    Exception validationError = Validate( configJson );
                    if( validationError != null )
                    {
                        return validationError; // an invalid configuration is never saved
                    }

                    AtomicFileHelper.RecoverInterruptedWrite( _filePath,
                                                              IsCompleteInstanceFile );

                    JArray root;
                    if( File.Exists( _filePath ) )
                    {
                        // A file that cannot be read or parsed stops the update instead of being
                        // replaced by a new array, which would drop the other instances.
                        Exception readError = TryReadFile( _filePath, out root );
                        if( readError != null )
                        {
                            return readError;
                        }
                    }
                    else
                    {
                        root = new JArray();
                    }

                    Exception protectError;
                    // Protection is checked by a round trip before the file changes, so a failure
                    // here leaves the file as it was.
                    string protectedConfig = ProtectAndVerify( configJson,
                                                               out protectError );
                    if( protectedConfig == null )
                    {
                        return protectError;
                    }

                    // the other properties of the instance are kept
                    JObject existing = null;
                    int position     = -1;
                    // The first element whose Name matches, ignoring case, is replaced. For
                    // example, adding "Prod" replaces an item named "prod" and writes the name as
                    // "Prod"; later duplicates are left untouched.
                    for( int index = 0; index < root.Count; index++ )
                    {
                        JObject item = root[ index ] as JObject;
                        if( item != null &&
                            string.Equals( ReadString( item, _NameProperty ),
                                           name,
                                           StringComparison.OrdinalIgnoreCase ) )
                        {
                            existing = item;
                            position = index;
                            break;
                        }
                    }

                    // With no match, existing is null and the new element holds only Name,
                    // CryptedConfig and a null Config.
                    JObject newItem = BuildProtectedItem( existing,
                                                          name,
                                                          protectedConfig );
                    if( position >= 0 )
                    {
                        root[ position ] = newItem;
                    }
                    else
                    {
                        root.Add( newItem );
                    }

                    byte[] content = _Utf8NoBom.GetBytes( root.ToString( Formatting.None ) );

                    Exception writeError = AtomicFileHelper.WriteAllBytes( _filePath,
                                                                           content,
                                                                           true );
                    if( writeError == null )
                    {
                        writeError = VerifyFileContent( content );
                    }
                    // Null means both the write and the read-back comparison succeeded.
                    return writeError;
                }
                catch( Exception ex )
                {
                    return ex;
                }
            }
        }

        #endregion


        #region " Virtual members "

        /// <summary>
        /// Opens a value saved with another encryption format.
        /// </summary>
        protected virtual string OpenOtherFormat( string cryptedConfig, out Exception error )
        {
            // The default opens nothing, so values outside the protected format fail unless a
            // subclass overrides this. An override that returns JSON lets Load validate that JSON
            // and save it protected.
            error = new NotSupportedException( "The CryptedConfig value is not in the protected format." );
            return null;
        }

        #endregion
        #region " Private methods "

        /// <summary>
        /// An exception thrown by an override becomes the returned error, so one bad entry does not
        /// end Load through its outer catch.
        /// </summary>
        private string TryOpenOtherFormat( string cryptedConfig, out Exception error )
        {
            try
            {
                return OpenOtherFormat( cryptedConfig, out error );
            }
            catch( Exception ex )
            {
                error = ex;
                return null;
            }
        }

        /// <summary>
        /// The first problem wins: an error from opening, then an empty result, then the validator.
        /// ConfigJson is set only when all three pass; otherwise OpenError is set.
        /// </summary>
        private void OpenEntry( InstanceConfigEntry entry, string json, Exception error )
        {
            if( error == null && string.IsNullOrEmpty( json ) )
            {
                error = new InvalidDataException( "The configuration is empty." );
            }
            if( error == null )
            {
                error = Validate( json );
            }

            if( error != null )
            {
                entry.OpenError = error;
            }
            else
            {
                entry.ConfigJson = json;
            }
        }

        private Exception Validate( string configJson )
        {
            if( _validator == null )
            {
                return null;
            }
            try
            {
                return _validator( configJson );
            }
            catch( Exception ex )
            {
                return ex; // a validation that throws an exception is an invalid configuration
            }
        }

        /// <summary>
        /// Protects the JSON, unprotects the result and compares it ordinally with the input. If
        /// the reopened text differs from the input in any character, including case or whitespace,
        /// the method returns null with a CryptographicException; the protected string is returned
        /// only after a matching round trip.
        /// </summary>
        private static string ProtectAndVerify( string configJson, out Exception error )
        {
            string protectedConfig = ConfigProtectionHelper.Protect( configJson,
                                                                     out error );
            if( error != null )
            {
                return null;
            }

            string reopened = ConfigProtectionHelper.Unprotect( protectedConfig,
                                                                out error );
            if( error != null )
            {
                return null;
            }

            if( !string.Equals( reopened, configJson, StringComparison.Ordinal ) )
            {
                error = new CryptographicException( "The protected configuration does not open back to the original value." );
                return null;
            }

            return protectedConfig;
        }

        /// <summary>
        /// Builds a new object with Name, CryptedConfig and Config in that order, then copies the
        /// other properties of source after them. Config is written as an explicit null, which the
        /// next Load skips, so that Load reads the CryptedConfig value.
        /// </summary>
        private static JObject BuildProtectedItem( JObject source, string name, string protectedConfig )
        {
            JObject item = new JObject();
            item[ _NameProperty ]           = name;
            item[ _CryptedConfigProperty ]  = protectedConfig;
            item[ _ConfigProperty ]         = JValue.CreateNull();

            // the properties the file does not know are kept
            if( source != null )
            {
                foreach( JProperty property in source.Properties() )
                {
                    // Known names are matched ignoring case, so a "config" or "cryptedconfig"
                    // property in the source is dropped instead of duplicating a known one.
                    if( !IsKnownProperty( property.Name ) &&
                        item.Property( property.Name ) == null )
                    {
                        item[ property.Name ] = property.Value;
                    }
                }
            }

            return item;
        }

        private static bool IsKnownProperty( string propertyName )
        {
            return string.Equals( propertyName, _NameProperty,          StringComparison.OrdinalIgnoreCase ) ||
                   string.Equals( propertyName, _CryptedConfigProperty, StringComparison.OrdinalIgnoreCase ) ||
                   string.Equals( propertyName, _ConfigProperty,        StringComparison.OrdinalIgnoreCase );
        }

        /// <summary>
        /// Returns null for a missing property or for one that is not a JSON string, such as a
        /// number; the name lookup ignores case.
        /// </summary>
        private static string ReadString( JObject item, string propertyName )
        {
            JToken token = item.GetValue( propertyName, StringComparison.OrdinalIgnoreCase );
            if( token == null || token.Type != JTokenType.String )
            {
                return null;
            }

            return (string) token;
        }

        /// <summary>
        /// Reads the whole file as one JSON array. A file over _MaxFileBytes, a root that is not an
        /// array, or extra tokens after the array gives an InvalidDataException, and any other
        /// failure is returned rather than thrown.
        /// </summary>
        private static Exception TryReadFile( string path, out JArray root )
        {
            root = null;

            try
            {
                long size = new FileInfo( path ).Length;
                if( size > _MaxFileBytes )
                {
                    return new InvalidDataException( "The instances file is too large." );
                }

                // The size is checked first because File.ReadAllText loads the whole file into
                // memory.
                using( StringReader textReader = new StringReader( File.ReadAllText( path ) ) )
                using( JsonTextReader jsonTextReader = new JsonTextReader( textReader ) )
                {
                    // Dates are not parsed, so strings that look like dates stay strings and a
                    // clear Config is serialized again with its original text.
                    jsonTextReader.DateParseHandling = DateParseHandling.None;

                    JToken token = JToken.ReadFrom( jsonTextReader,
                                                    new JsonLoadSettings { CommentHandling = CommentHandling.Ignore,
                                                                           LineInfoHandling = LineInfoHandling.Ignore } );

                    JArray parsed = token as JArray;
                    if( parsed == null )
                    {
                        return new InvalidDataException( "The instances file must contain a JSON array of instances." );
                    }

                    // Only comments may follow the array; for example, a file holding two arrays,
                    // [..][..], is rejected.
                    while( jsonTextReader.Read() )
                    {
                        if( jsonTextReader.TokenType != JsonToken.Comment )
                        {
                            return new InvalidDataException( "The instances file has content after the JSON array of instances." );
                        }
                    }

                    root = parsed;
                    return null;
                }
            }
            catch( Exception ex )
            {
                return ex;
            }
        }

        /// <summary>
        /// Any read, size or parse problem makes the file count as incomplete.
        /// </summary>
        private static bool IsCompleteInstanceFile( string path )
        {
            JArray root;
            return TryReadFile( path, out root ) == null;
        }

        /// <summary>
        /// Reads the file back and compares it byte by byte with what was written. A different
        /// length or the first differing byte gives an IOException, and a read failure is returned
        /// as it is.
        /// </summary>
        private Exception VerifyFileContent( byte[] expected )
        {
            try
            {
                byte[] read    = File.ReadAllBytes( _filePath );
                bool  equal    = read.Length == expected.Length;
                for( int index = 0; equal && index < read.Length; index++ )
                {
                    equal = read[ index ] == expected[ index ];
                }

                return equal ? null : new IOException( "The instances file on disk does not match the content that was written." );
            }
            catch( Exception ex )
            {
                return ex;
            }
        }

        #endregion


        #region " Constants "

        private const string _NameProperty           = "Name";
        private const string _CryptedConfigProperty  = "CryptedConfig";
        private const string _ConfigProperty         = "Config";
        /// <summary>
        /// 16 * 1024 * 1024 = 16,777,216 bytes; a file of exactly this size is still read.
        /// </summary>
        private const long   _MaxFileBytes           = 16L * 1024L * 1024L;

        private static readonly UTF8Encoding _Utf8NoBom = new UTF8Encoding( false );
        #endregion


        #region " Attributes "

        private readonly string              _filePath;
        private readonly ConfigJsonValidator _validator;
        private readonly object              _lock = new object();

        #endregion
    }
}
