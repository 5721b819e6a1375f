using System;

namespace GarnoNor.Exceptions
{
	public abstract class ResendProcessingException : Exception
	{
		protected ResendProcessingException(string statusMessage, string logMessage, Exception innerException)
			: base(string.IsNullOrEmpty(logMessage) ? statusMessage : logMessage, innerException)
		{
			StatusMessage = statusMessage;
		}

		public string StatusMessage { get; }

		/// <summary>
		/// Message holds logMessage, or statusMessage when logMessage is empty.
		/// </summary>
		public string LogMessage => Message;
	}

	/// <summary>
	/// The resend could be started, but a required message could not be saved.
	/// The caller must receive 503 instead of an error resend report.
	/// </summary>
	public sealed class ResendRetryLaterException : ResendProcessingException
	{
		public ResendRetryLaterException(string statusMessage, string logMessage)
			: this(statusMessage, logMessage, null)
		{
		}

		public ResendRetryLaterException(string statusMessage, string logMessage, Exception innerException)
			: base(statusMessage, logMessage, innerException)
		{
		}
	}

	/// <summary>
	/// The resend must end as an error, but the final report still needs to be saved.
	/// </summary>
	public sealed class ResendErrorException : ResendProcessingException
	{
		public ResendErrorException(string statusMessage, string logMessage)
			: this(statusMessage, logMessage, null)
		{
		}

		public ResendErrorException(string statusMessage, string logMessage, Exception innerException)
			: base(statusMessage, logMessage, innerException)
		{
		}
	}
}
