/*
 * Carries what InstanceConfigFile.Load found: flags and errors for the file as a whole, plus one
 * InstanceConfigEntry per array element with its name, source format, validated JSON and any open
 * or protect error.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;

namespace GarnoNor.Config
{
	public class InstanceConfigEntry
	{
		public string Name { get; set; }
		public InstanceConfigFormat SourceFormat { get; set; }
		public string ConfigJson { get; set; }
		/// <summary>
		/// Load never sets both this and ConfigJson on the same entry.
		/// </summary>
		public Exception OpenError { get; set; }
		public Exception ProtectError { get; set; }
	}

	public class InstanceConfigLoadResult
	{
		public InstanceConfigLoadResult()
		{
			Entries = new List<InstanceConfigEntry>();
		}

		public bool FileExists { get; set; }
		public Exception FileError { get; set; }
		public List<InstanceConfigEntry> Entries { get; set; }
		public bool FileRewritten { get; set; }
		public Exception RewriteError { get; set; }
		public Exception RecoveryError { get; set; }
	}
}
