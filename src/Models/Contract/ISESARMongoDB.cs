/*
 * Declares the MongoDB settings a component exposes: connection string, client certificate path
 * and password, encryption key, hash salt, database name, key and configuration name.
 */
namespace GarnoNor.Models.Contract
{
    public interface ISESARMongoDB
    {

        #region " Properties "

        string MongoDBConnectionString { get; set; }
        string DBName { get; }
        string ClientPFXPath { get; set; }
        string ClientPFXPsw { get; set; }
        string DBEncryptionKey { get; set; }
        string AzureADDBHashSalt { get; set; }
        byte[] DBKey { get; }
        string ConfigName { get; set; }

        #endregion
    }
}
