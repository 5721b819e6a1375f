/*
 * Holds the database and key settings of one configuration for ISESARMongoDB. Its computed
 * properties decode base64 text into bytes on every read, and System.Text.Json skips them.
 */
using System;
using System.Text.Json.Serialization;
using GarnoNor.Models.Contract;

namespace GarnoNor.Config
{
	public class BaseTALDERAConfig : ISESARMongoDB
	{
		#region Properties

		public string MongoDBConnectionString { get; set; }
		/// <summary>
		/// DBName has no storage of its own and returns ConfigName.
		/// </summary>
		public string DBName => ConfigName;
		public string ClientPFXPath { get; set; }
		public string ClientPFXPsw { get; set; }
		public string DBEncryptionKey { get; set; }
		public string AzureADDBHashSalt { get; set; }

		[JsonIgnore]
		public byte[] DBKey
		{
			get
			{
				try
				{
					if (DBEncryptionKey != null)
						return Convert.FromBase64String(DBEncryptionKey);
					else
						return null;
				}
				catch (Exception ex)
				{
					// Bad base64 comes out as a plain Exception that carries the original
					// exception inside.
					throw new Exception(ex.Message, ex);
				}
			}
		}

		[JsonIgnore]
		public bool IgnoreDatabase { get; set; }

		[JsonIgnore]
		public bool FallbackEngaged { get; set; }

		public string ConfigName { get; set; }
		public string WinSearchKeyBase64 { get; set; }

		[JsonIgnore]
		public byte[] WinSearchKey
		{
			get
			{
				// The text holds two base64 parts joined by '_': the first part is the key and the
				// second is the IV read by WinSearchIV.
				if (!string.IsNullOrEmpty(WinSearchKeyBase64))
					return Convert.FromBase64String(WinSearchKeyBase64.Split('_')[0]);
				else
					return null;
			}
		}

		[JsonIgnore]
		public byte[] WinSearchIV
		{
			get
			{
				if (!string.IsNullOrEmpty(WinSearchKeyBase64))
					return Convert.FromBase64String(WinSearchKeyBase64.Split('_')[1]);
				else
					return null;
			}
		}

		#endregion Properties
	}
}
