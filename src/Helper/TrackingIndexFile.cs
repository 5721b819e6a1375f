using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace GarnoNor.Helper
{
	/// <summary>
	/// Maintains the tracking index file: an append-only journal that stores
	/// a trackingId (GUID), the path of the stored PEC message and an
	/// 8 characters hexadecimal checksum for each line, preceded by a header.
	/// The on-disk content mirrors the RAM index (TrackingIndex.TrackingEntries):
	/// new entries are appended at the tail, the whole file is only written again when needed.
	/// </summary>
	public sealed class TrackingIndexFile
	{
		#region Constants

		/// <summary>
		/// The header must be the first line of the journal; a file whose first line is anything
		/// else is treated as corrupted and deleted on load.
		/// </summary>
		private const string _HeaderPayload = "H TALDERA-INDEX 2";
		private const string _ScanCompletedPayload = "C SCAN-COMPLETE";
		private const char _EntryKind = 'E';
		// The hexadecimal representation of a Guid using the "N" format
		private const int _GuidLength = 32;
		private const int _ChecksumBytes = 4;
		// Two hexadecimal digits for each checksum byte
		private const int _ChecksumHexLength = _ChecksumBytes * 2;
		// Hexadecimal checksum + separator
		private const int _PayloadOffset = _ChecksumHexLength + 1;
		private const byte _LineEnd = (byte)'\n';
		// No valid line reaches this size
		private const int _MaxLineBytes = 131072;
		private const int _ReadBufferSize = 256 * 1024;
		private const int _WriteBufferSize = 4096;
		private const int _OpenAttempts = 3;
		private const int _OpenRetryDelayMs = 200;

		#endregion Constants

		#region Variables

		private static readonly UTF8Encoding _Utf8 = new UTF8Encoding(false);

		private readonly string _indexPath;
		private readonly string _legacyPath;
		private readonly ConcurrentDictionary<Guid, string> _entries;

		// The entries not yet written to the file, in the order they were added
		private readonly ConcurrentQueue<KeyValuePair<Guid, string>> _pending = new ConcurrentQueue<KeyValuePair<Guid, string>>();
		private readonly object _lock = new object();

		// The length of the file as last written, used to detect a truncation or a modification from outside
		private long _knownLength = -1;
		private volatile bool _isLoaded;
		private volatile bool _scanCompleted;
		private volatile bool _scanRunning;
		// If the file was written, it may be gone if it was wiped from outside
		private volatile bool _filePersisted;
		/// <summary>
		/// Only read and written under _lock, so it needs no volatile.
		/// </summary>
		private bool _scanMarkerPersisted;

		private bool _needsRewrite;
		private bool _deleteLegacyWhenPersisted;

		private Exception _lastRewriteError;
		private DateTime _nextRewriteAttemptUtc = DateTime.MinValue;
		private DateTime _nextScanAttemptUtc = DateTime.MinValue;

		#endregion Variables

		#region Constructors

		/// <summary>
		/// Instantiates the journal manager.
		/// </summary>
		/// <param name="indexPath">Path of the journal</param>
		/// <param name="legacyIndexPath">Path of the previous format index, migrated once when present</param>
		/// <param name="entries">The RAM index (TrackingIndex.TrackingEntries)</param>
		public TrackingIndexFile(string indexPath, string legacyIndexPath, ConcurrentDictionary<Guid, string> entries)
		{
			if (string.IsNullOrEmpty(indexPath))
				throw new ArgumentNullException(nameof(indexPath));

			if (entries == null)
				throw new ArgumentNullException(nameof(entries));

			_indexPath = indexPath;
			_legacyPath = legacyIndexPath;
			_entries = entries;

			RewriteRetryDelay = TimeSpan.FromMinutes(1);
			ScanRetryDelay = TimeSpan.FromMinutes(5);
		}

		#endregion Constructors

		#region Properties

		/// <summary>
		/// The path of the journal
		/// </summary>
		public string IndexPath => _indexPath;

		/// <summary>
		/// If Load was already called and the index is ready to be used
		/// </summary>
		public bool IsLoaded => _isLoaded;

		/// <summary>
		/// If the index is loaded and a full scan was completed
		/// </summary>
		public bool IsComplete => _isLoaded && _scanCompleted;

		/// <summary>
		/// How many entries the index holds
		/// </summary>
		public int Count => _entries.Count;

		/// <summary>
		/// How many entries are waiting to be written to the journal
		/// </summary>
		public int PendingCount => _pending.Count;

		/// <summary>
		/// How long to wait before trying again to write the whole file after a write failure (default one minute)
		/// </summary>
		public TimeSpan RewriteRetryDelay { get; set; }

		/// <summary>
		/// How long to wait before running the scan of the files again after a failed attempt (default five minutes)
		/// </summary>
		public TimeSpan ScanRetryDelay { get; set; }

		#endregion Properties

		#region Public methods

		/// <summary>
		/// Adds a new entry to the RAM index, the entry is moved to the journal on the next Flush
		/// </summary>
		/// <param name="trackingId">The trackingId for the thread flow</param>
		/// <param name="storePath">The path of the stored PEC message</param>
		/// <returns>False if storePath is not valid or the trackingId is already present, else it is added</returns>
		public bool TryAdd(Guid trackingId, string storePath)
		{
			if (!IsValidPath(storePath))
				return false;

			// The RAM index is updated first; only a key that was really added is queued, so a
			// duplicate trackingId never reaches the journal twice.
			if (!_entries.TryAdd(trackingId, storePath))
				return false;

			_pending.Enqueue(new KeyValuePair<Guid, string>(trackingId, storePath));

			return true;
		}

		/// <summary>
		/// If the journal was already written and it is not on disk anymore
		/// </summary>
		public bool IsFileMissing() => _filePersisted && !File.Exists(_indexPath);

		/// <summary>
		/// Reads the journal (and migrates the previous format index when present) into the given RAM index.
		/// A corrupted index is deleted and the file is rebuilt from the RAM index.
		/// </summary>
		public IndexLoadResult Load()
		{
			lock (_lock)
			{
				IndexLoadResult result = new IndexLoadResult();

				if (_isLoaded)
				{
					result.Status = IndexLoadStatus.AlreadyLoaded;
					result.EntriesCount = _entries.Count;
					result.ScanRequired = !_scanCompleted;

					return result;
				}

				JournalContent journal = null;
				List<KeyValuePair<Guid, string>> legacyEntries = null;
				string failure = null;
				bool corrupted = false;

				try
				{
					// An orphan file from an interrupted write
					TryDeleteFile(_indexPath + ".writing");

					if (File.Exists(_indexPath))
					{
						journal = new JournalContent();

						if (!TryReadJournal(journal))
						{
							corrupted = true;
							failure = journal.Detail;
							journal = null;
						}
					}

					// The previous format index is merged when present
					if (!corrupted && !string.IsNullOrEmpty(_legacyPath) && File.Exists(_legacyPath))
					{
						legacyEntries = new List<KeyValuePair<Guid, string>>();

						// On failure, failure holds the reason even when the file is only
						// unavailable, so result.Detail reports it while the load still succeeds.
						if (!TryReadLegacy(legacyEntries, out var unavailable, out failure))
						{
							legacyEntries = null;

							// A file that could not be opened right now is kept, an unreadable content is a real corruption
							corrupted = !unavailable;
						}
					}
				}
				catch (Exception ex)
				{
					corrupted = true;
					journal = null;
					legacyEntries = null;
					failure = ex.GetType().Name + ": " + ex.Message;

					// As for the previous format index, a journal that could not be opened or read
					// right now is kept; the index stays unloaded so Load can be called again
					if (IsTemporaryFailure(ex))
					{
						result.Status = IndexLoadStatus.Unavailable;
						result.Detail = failure;
						result.Error = ex;

						return result;
					}
				}

				result.Detail = failure;

				if (corrupted)
				{
					result.Status = IndexLoadStatus.Corrupted;
					// Only the first deletion failure is reported; the RAM index is left as it is
					// and written again by RewriteCore below.
					result.Error = DeleteFiles();

					ResetToEmptyIndex();
				}
				else if (journal == null && legacyEntries == null)
				{
					result.Status = IndexLoadStatus.Missing;

					ResetToEmptyIndex();
				}
				else
				{
					result.Status = IndexLoadStatus.Loaded;

					// Legacy entries with no journal are not queued; the rewrite below writes the
					// whole RAM index at once.
					bool needsRewrite = journal == null;

					if (journal != null)
					{
						if (journal.TailInvalid)
						{
							result.TailRepaired = true;

							// If truncation fails, the torn bytes stay on disk, so the whole file
							// is written again.
							if (!TryTruncate(journal.ValidLength))
								needsRewrite = true;
						}

						foreach (KeyValuePair<Guid, string> entry in journal.Entries)
							_entries.TryAdd(entry.Key, entry.Value);

						_scanCompleted = journal.ScanCompleted;
						_scanMarkerPersisted = journal.ScanCompleted;
						_knownLength = journal.ValidLength;
					}

					if (legacyEntries != null)
					{
						foreach (KeyValuePair<Guid, string> entry in legacyEntries)
						{
							bool added = _entries.TryAdd(entry.Key, entry.Value);

							// Only new keys are queued; with a pending rewrite the whole RAM index
							// is written, so queuing would only duplicate lines.
							if (added && !needsRewrite)
								_pending.Enqueue(entry);
						}

						// A migrated index counts as completely scanned
						_scanCompleted = true;

						// The previous format index is deleted once its entries are persisted
						_deleteLegacyWhenPersisted = true;
						result.MigratedFromLegacy = true;
					}

					_needsRewrite = needsRewrite;
					// A file needing rewrite is treated as not persisted, so IsFileMissing does
					// not report it as wiped.
					_filePersisted = !needsRewrite;
				}

				_isLoaded = true;

				// The corrupted file was deleted or the migration is pending, the index is rebuilt from the RAM index
				if (_needsRewrite)
				{
					Exception error = RewriteCore();

					if (result.Error == null)
						result.Error = error;
				}
				else
				{
					// Writes the migrated legacy entries and a scan marker still missing from the
					// journal.
					Exception error = FlushCore();

					if (result.Error == null)
						result.Error = error;
				}

				result.EntriesCount = _entries.Count;
				result.ScanRequired = !_scanCompleted;

				return result;
			}
		}

		/// <summary>
		/// Persists the entries that were added since the last call at the tail of the journal.
		/// When the file is missing or an append failed, the whole file is written again
		/// with the RAM index content.
		/// </summary>
		/// <returns>The exception that happened, null when everything is in place</returns>
		public Exception Flush()
		{
			lock (_lock)
			{
				return FlushCore();
			}
		}

		/// <summary>
		/// Persists the pending entries with a bounded wait for the lock.
		/// Ignores the retry backoff of a failed write.
		/// </summary>
		/// <param name="lockTimeoutMs">How long to wait for the lock</param>
		/// <returns>A TimeoutException when the lock is busy for that long, else the exception that happened, null when everything is in place</returns>
		public Exception Flush(int lockTimeoutMs)
		{
			bool lockTaken = false;

			try
			{
				Monitor.TryEnter(_lock, lockTimeoutMs, ref lockTaken);

				if (!lockTaken)
					return new TimeoutException("The index file is busy.");

				// Clears the backoff so an explicit flush retries a failed rewrite at once.
				_nextRewriteAttemptUtc = DateTime.MinValue;

				return FlushCore();
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(_lock);
			}
		}

		/// <summary>
		/// Writes the whole journal from the RAM index. Used only to rebuild the file.
		/// </summary>
		public Exception Rewrite()
		{
			lock (_lock)
			{
				if (!_isLoaded)
					return new InvalidOperationException("The index must be loaded before it is written.");

				return RewriteCore();
			}
		}

		#endregion Public methods

		#region Scan

		/// <summary>
		/// Reserves the full scan of the Data directory.
		/// A thread that does not win can keep going, the scan will be done by another one.
		/// </summary>
		public bool TryBeginScan()
		{
			// A lock-free early exit for the common case; the same conditions are checked again
			// under the lock.
			if (!_isLoaded || _scanCompleted || _scanRunning)
				return false;

			lock (_lock)
			{
				if (!_isLoaded || _scanCompleted || _scanRunning || DateTime.UtcNow < _nextScanAttemptUtc)
					return false;

				_scanRunning = true;

				return true;
			}
		}

		/// <summary>
		/// Persists what the scan added and marks the directory as completely mapped on disk
		/// </summary>
		/// <returns>The exception that happened, the scan window is dropped either way and the next one can start</returns>
		public Exception CompleteScan()
		{
			lock (_lock)
			{
				// Set before the flush so the scan marker is appended with the entries the scan
				// found.
				_scanCompleted = true;

				try
				{
					return FlushCore();
				}
				finally
				{
					// The scan window is released even when FlushCore throws.
					_scanRunning = false;
				}
			}
		}

		/// <summary>
		/// Drops the scan window without marking the directory as complete, the next one can start later on
		/// </summary>
		public void AbortScan()
		{
			lock (_lock)
			{
				_scanRunning = false;

				// A failure is not retried on the very next pass over the store
				_nextScanAttemptUtc = DateTime.UtcNow.Add(ScanRetryDelay);
			}
		}

		#endregion Scan

		#region Persistence

		private Exception FlushCore()
		{
			if (!_isLoaded)
				return new InvalidOperationException("The index must be loaded before it is written.");

			// Wiped from outside, the content is written again
			if (_filePersisted && !File.Exists(_indexPath))
			{
				_filePersisted = false;
				_needsRewrite = true;
				_nextRewriteAttemptUtc = DateTime.MinValue;

				// A scan in flight is still listing the directory, it will mark the index done
				if (!_scanRunning)
					_scanCompleted = false;
			}

			if (_needsRewrite)
			{
				// A failed rewrite is retried only after the delay
				if (DateTime.UtcNow < _nextRewriteAttemptUtc)
				{
					// The files on disk are stale while entries are waiting
					if (!_pending.IsEmpty)
						DiscardStaleFiles();

					return _lastRewriteError
						   ?? new IOException("The index file is waiting to be written again.");
				}

				return RewriteCore();
			}

			bool needsScanMarker = _scanCompleted && !_scanMarkerPersisted;

			if (_pending.IsEmpty && !needsScanMarker)
			{
				// The journal is already complete
				DeleteLegacyIfPersisted();

				return null;
			}

			// Entries added after the drain stay queued for the next flush.
			List<KeyValuePair<Guid, string>> batch = DrainPending();

			// The scan marker is part of this same append, after the entries
			Exception error = Append(batch, needsScanMarker);

			if (error == null)
			{
				if (needsScanMarker)
					_scanMarkerPersisted = true;

				DeleteLegacyIfPersisted();

				return null;
			}

			// The batch goes back to the queue in the original order, the journal will be re-written on the next Flush
			foreach (KeyValuePair<Guid, string> entry in batch)
				_pending.Enqueue(entry);

			_needsRewrite = true;
			_nextRewriteAttemptUtc = DateTime.MinValue;

			if (batch.Count > 0)
				DiscardStaleFiles();

			return error;
		}

		private Exception RewriteCore()
		{
			List<KeyValuePair<Guid, string>> batch = DrainPending();
			// Copied before the write so the marker state recorded below matches what went to
			// disk.
			bool scanCompleted = _scanCompleted;
			long written = 0;

			Exception error = AtomicFileHelper.Write(_indexPath, stream =>
			{
				using (SHA256 sha = SHA256.Create())
				{
					byte[] line = BuildLine(sha, _HeaderPayload);

					stream.Write(line, 0, line.Length);

					written += line.Length;

					if (scanCompleted)
					{
						line = BuildLine(sha, _ScanCompletedPayload);

						stream.Write(line, 0, line.Length);

						written += line.Length;
					}

					// The whole RAM index is written, including the drained entries, so the batch
					// is kept only to queue again on failure.
					foreach (KeyValuePair<Guid, string> entry in _entries)
					{
						line = BuildLine(sha, BuildEntryPayload(entry.Key, entry.Value));

						stream.Write(line, 0, line.Length);

						written += line.Length;
					}
				}
			}, false);

			if (error != null)
			{
				_needsRewrite = true;
				_lastRewriteError = error;
				_nextRewriteAttemptUtc = DateTime.UtcNow.Add(RewriteRetryDelay);

				// The entries go back to the queue
				foreach (KeyValuePair<Guid, string> entry in batch)
					_pending.Enqueue(entry);

				if (batch.Count > 0)
					DiscardStaleFiles();

				return error;
			}

			// Append later compares the file length with this value, so it must equal the bytes
			// really written.
			_knownLength = written;
			_needsRewrite = false;
			_filePersisted = true;
			_scanMarkerPersisted = scanCompleted;
			_lastRewriteError = null;
			_nextRewriteAttemptUtc = DateTime.MinValue;

			DeleteLegacyIfPersisted();

			return null;
		}

		private Exception Append(List<KeyValuePair<Guid, string>> batch, bool writeScanMarker)
		{
			FileStream stream = null;
			long originalLength = -1;

			try
			{
				byte[] payload;

				using (MemoryStream buffer = new MemoryStream())
				{
					using (SHA256 sha = SHA256.Create())
					{
						foreach (KeyValuePair<Guid, string> entry in batch)
						{
							byte[] line = BuildLine(sha, BuildEntryPayload(entry.Key, entry.Value));

							buffer.Write(line, 0, line.Length);
						}

						// Persisted with the entries that complete the scan, never before them
						if (writeScanMarker)
						{
							byte[] line = BuildLine(sha, _ScanCompletedPayload);

							buffer.Write(line, 0, line.Length);
						}

						payload = buffer.ToArray();
					}
				}

				stream = OpenWithRetry(_indexPath, FileMode.Open, FileAccess.Write, FileShare.Read, _WriteBufferSize);

				// Only valid when nothing else appended since the last Flush
				originalLength = stream.Length;

				// Another writer or a truncation changed the file; appending here would mix lines,
				// so the caller turns this into a full rewrite.
				if (originalLength != _knownLength)
					return new IOException("The index file was modified outside of the service.");

				stream.Seek(0, SeekOrigin.End);
				stream.Write(payload, 0, payload.Length);
				stream.Flush(true);

				_knownLength = originalLength + payload.Length;

				return null;
			}
			catch (Exception ex)
			{
				// The last written lines may be a torn journal, they are checksum validated and repaired on the next load
				if (stream != null && originalLength >= 0)
				{
					try
					{
						// Cuts the file back to its length before the append, so a partial write
						// does not leave a torn line.
						stream.SetLength(originalLength);
						stream.Flush(true);
					}
					catch (Exception)
					{
					}
				}

				return ex;
			}
			finally
			{
				if (stream != null)
				{
					try
					{
						stream.Dispose();
					}
					catch (Exception)
					{
					}
				}
			}
		}

		#endregion Persistence

		#region Reader

		private bool TryReadJournal(JournalContent content)
		{
			using (FileStream stream = OpenWithRetry(_indexPath, FileMode.Open, FileAccess.Read, FileShare.Read, _ReadBufferSize))
			using (SHA256 sha = SHA256.Create())
			{
				byte[] buffer = new byte[_ReadBufferSize];
				// The line buffer starts at 4096 bytes and doubles as needed, up to _MaxLineBytes.
				byte[] line = new byte[_WriteBufferSize];

				int lineLength = 0;
				bool overflow = false;

				// The offset of the line currently being read and how many bytes were consumed so far
				long lineOffset = 0, consumed = 0;
				long invalidOffset = -1;
				long linesRead = 0;

				bool headerSeen = false;
				int read;

				while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					for (int i = 0; i < read; i++)
					{
						byte value = buffer[i];

						consumed++;

						if (value != _LineEnd)
						{
							// A line longer than any valid one is acceptable as torn tail, so it cannot grow without bounds
							if (lineLength >= _MaxLineBytes)
							{
								overflow = true;
							}
							else
							{
								if (lineLength == line.Length)
									Array.Resize(ref line, Math.Min(line.Length * 2, _MaxLineBytes));

								line[lineLength++] = value;
							}

							continue;
						}

						Guid trackingId = Guid.Empty;
						string storePath = null;

						LineKind kind = overflow
										? LineKind.Invalid
										: ParseLine(sha, line, lineLength, out trackingId, out storePath);

						// The first line must be the header, whatever comes after it.
						if (linesRead == 0)
						{
							if (kind != LineKind.Header)
							{
								content.Detail = "Invalid header.";

								return false;
							}

							headerSeen = true;
						}
						else if (kind == LineKind.Invalid)
						{
							// A torn tail, possibly followed by bytes that never reached the disk
							if (invalidOffset < 0)
								invalidOffset = lineOffset;
						}
						else
						{
							// A torn line is only acceptable when nothing valid follows it,
							// otherwise the journal is modified from outside and can not be trusted
							if (kind == LineKind.Header || kind == LineKind.Unknown)
							{
								content.Detail = string.Format("Unexpected record at offset {0}.", lineOffset);

								return false;
							}

							if (invalidOffset >= 0)
							{
								content.Detail = string.Format("Invalid data at offset {0} followed by valid records.", invalidOffset);

								return false;
							}

							if (kind == LineKind.ScanCompleted)
							{
								content.ScanCompleted = true;
							}
							else
							{
								content.Entries.Add(new KeyValuePair<Guid, string>(trackingId, storePath));
							}
						}

						linesRead++;
						lineOffset = consumed;
						lineLength = 0;
						overflow = false;
					}
				}

				if (!headerSeen)
				{
					content.Detail = "Empty file or incomplete header.";

					return false;
				}

				// The last line without its newline, a torn write at the end
				if (lineLength > 0 || overflow)
				{
					if (invalidOffset < 0)
						invalidOffset = lineOffset;
				}

				content.TailInvalid = invalidOffset >= 0;
				// Without a torn tail, ValidLength is the full file length.
				content.ValidLength = content.TailInvalid ? invalidOffset : consumed;

				return true;
			}
		}

		private bool TryReadLegacy(List<KeyValuePair<Guid, string>> entries, out bool unavailable, out string detail)
		{
			unavailable = false;
			detail = null;

			try
			{
				LegacyIndex legacy;

				using (FileStream stream = OpenWithRetry(_legacyPath, FileMode.Open, FileAccess.Read, FileShare.Read, _ReadBufferSize))
				using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
				using (JsonTextReader jsonReader = new JsonTextReader(reader))
				{
					legacy = new JsonSerializer().Deserialize<LegacyIndex>(jsonReader);
				}

				// JSON "null" or an object with no Entries is reported as a failure with
				// unavailable false, so Load treats it as corrupted.
				if (legacy == null || legacy.Entries == null)
				{
					detail = "The index of the previous format is empty.";

					return false;
				}

				foreach (KeyValuePair<Guid, string> entry in legacy.Entries)
				{
					// Entries whose path fails IsValidPath are dropped, since their lines could
					// not be parsed back from the journal.
					if (IsValidPath(entry.Value))
						entries.Add(entry);
				}

				return true;
			}
			catch (JsonException ex)
			{
				// The previous format index may be torn
				detail = "The index of the previous format is truncated or invalid (" + ex.GetType().Name + ").";

				return false;
			}
			catch (Exception ex)
			{
				// Only IO and access errors count as temporary; any other error counts as
				// corruption and deletes the files.
				unavailable = IsTemporaryFailure(ex);
				detail = "The index of the previous format cannot be read (" + ex.GetType().Name + ": " + ex.Message + ").";

				return false;
			}
		}

		/// <summary>
		/// Truncates a torn tail so the journal ends on a line boundary.
		/// On failure the whole file is written again.
		/// </summary>
		private bool TryTruncate(long validLength)
		{
			try
			{
				using (FileStream stream = OpenWithRetry(_indexPath, FileMode.Open, FileAccess.Write, FileShare.None, _WriteBufferSize))
				{
					stream.SetLength(validLength);
					stream.Flush(true);
				}

				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private Exception DeleteFiles()
		{
			Exception error = null;
			// The legacy path may be null or empty; those are skipped below.
			string[] files = { _indexPath, _indexPath + ".writing", _legacyPath };

			foreach (string file in files)
			{
				if (string.IsNullOrEmpty(file))
					continue;

				try
				{
					if (File.Exists(file))
					{
						// Clears a read-only attribute, which would make File.Delete fail.
						File.SetAttributes(file, FileAttributes.Normal);
						File.Delete(file);
					}
				}
				catch (Exception ex)
				{
					if (error == null)
						error = ex;
				}
			}

			return error;
		}

		/// <summary>
		/// Drops the journal and the previous format index after a failed write
		/// </summary>
		private void DiscardStaleFiles()
		{
			TryDeleteFile(_indexPath);

			if (!string.IsNullOrEmpty(_legacyPath))
				TryDeleteFile(_legacyPath);

			_filePersisted = false;
			_scanMarkerPersisted = false;
			_knownLength = -1;
		}

		private void ResetToEmptyIndex()
		{
			_scanCompleted = false;
			_scanMarkerPersisted = false;
			_needsRewrite = true;
			_filePersisted = false;
			_deleteLegacyWhenPersisted = false;
			_knownLength = -1;
		}

		private void DeleteLegacyIfPersisted()
		{
			if (!_deleteLegacyWhenPersisted)
				return;

			try
			{
				if (File.Exists(_legacyPath))
				{
					File.SetAttributes(_legacyPath, FileAttributes.Normal);
					File.Delete(_legacyPath);
				}

				// The flag stays set after a failed delete, so the next persisted write tries
				// again.
				_deleteLegacyWhenPersisted = false;
			}
			catch (Exception)
			{
			}
		}

		private List<KeyValuePair<Guid, string>> DrainPending()
		{
			List<KeyValuePair<Guid, string>> batch = new List<KeyValuePair<Guid, string>>();

			while (_pending.TryDequeue(out var entry))
				batch.Add(entry);

			return batch;
		}

		#endregion Reader

		#region Framing

		/// <summary>
		/// Another process can hold the file, the sharing violation is transient
		/// </summary>
		private static FileStream OpenWithRetry(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize)
		{
			for (int attempt = 1; ; attempt++)
			{
				try
				{
					// Every mode, reads and writes alike, opens with SequentialScan.
					return new FileStream(path, mode, access, share, bufferSize, FileOptions.SequentialScan);
				}
				catch (FileNotFoundException)
				{
					// A missing file or directory does not go away by waiting, so it is rethrown
					// at once.
					throw;
				}
				catch (DirectoryNotFoundException)
				{
					throw;
				}
				catch (IOException)
				{
					if (attempt >= _OpenAttempts)
						throw;
				}
				catch (UnauthorizedAccessException)
				{
					if (attempt >= _OpenAttempts)
						throw;
				}

				// At most 3 attempts, about 400 ms of waiting in all.
				Thread.Sleep(_OpenRetryDelayMs);
			}
		}

		private static void TryDeleteFile(string path)
		{
			try
			{
				if (File.Exists(path))
				{
					File.SetAttributes(path, FileAttributes.Normal);
					File.Delete(path);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// IO and access errors count as temporary: the file is kept and can be read later
		/// </summary>
		private static bool IsTemporaryFailure(Exception ex) => ex is IOException || ex is UnauthorizedAccessException;

		/// <summary>
		/// A path is valid when it is not empty and holds no control character
		/// </summary>
		private static bool IsValidPath(string path)
		{
			if (string.IsNullOrEmpty(path))
				return false;

			for (int i = 0; i < path.Length; i++)
			{
				// No control characters and no newline
				if (path[i] < ' ')
					return false;
			}

			return true;
		}

		private static string BuildEntryPayload(Guid trackingId, string storePath)
			=> _EntryKind + " " + trackingId.ToString("N") + " " + storePath;

		private static byte[] BuildLine(SHA256 sha, string payload)
		{
			byte[] payloadBytes = _Utf8.GetBytes(payload);

			byte[] hash = sha.ComputeHash(payloadBytes);
			byte[] line = new byte[_PayloadOffset + payloadBytes.Length + 1];

			// The first 4 bytes of the SHA256 of the payload, as hexadecimal digits
			for (int i = 0; i < _ChecksumBytes; i++)
			{
				line[i * 2] = HexDigit(hash[i] >> 4);
				line[i * 2 + 1] = HexDigit(hash[i] & 0x0F);
			}

			line[_ChecksumHexLength] = (byte)' ';

			Buffer.BlockCopy(payloadBytes, 0, line, _PayloadOffset, payloadBytes.Length);

			line[line.Length - 1] = _LineEnd;

			return line;
		}

		private static LineKind ParseLine(SHA256 sha, byte[] line, int length, out Guid trackingId, out string storePath)
		{
			trackingId = Guid.Empty;
			storePath = null;

			// A line needs at least one payload byte after the checksum and the space.
			if (length <= _PayloadOffset || line[_ChecksumHexLength] != ' ')
				return LineKind.Invalid;

			int payloadLength = length - _PayloadOffset;

			byte[] hash = sha.ComputeHash(line, _PayloadOffset, payloadLength);

			for (int i = 0; i < _ChecksumBytes; i++)
			{
				int a = HexValue(line[i * 2]), b = HexValue(line[i * 2 + 1]);

				// Only lowercase hex is accepted, as HexDigit writes it.
				if (a < 0 || b < 0 || ((a << 4) | b) != hash[i])
					return LineKind.Invalid;
			}

			string payload = _Utf8.GetString(line, _PayloadOffset, payloadLength);

			if (payload == _HeaderPayload)
				return LineKind.Header;

			if (payload == _ScanCompletedPayload)
				return LineKind.ScanCompleted;

			// An entry is the kind, a space, the trackingId, a space and the path
			if (payload.Length > 35 && payload[0] == _EntryKind && payload[1] == ' ' && payload[34] == ' ' &&
				Guid.TryParseExact(payload.Substring(2, _GuidLength), "N", out trackingId))
			{
				storePath = payload.Substring(35);

				if (IsValidPath(storePath))
					return LineKind.Entry;
			}

			// Returned for a checksummed line that is not an entry, including an entry whose path
			// fails IsValidPath.
			return LineKind.Unknown;
		}

		private static byte HexDigit(int value) => (byte)(value < 10 ? '0' + value : 'a' + (value - 10));

		private static int HexValue(byte digit)
		{
			if (digit >= '0' && digit <= '9')
				return digit - '0';

			if (digit >= 'a' && digit <= 'f')
				return digit - 'a' + 10;

			return -1;
		}

		#endregion Framing

		#region Nested types

		private enum LineKind
		{
			Invalid,
			Header,
			Entry,
			ScanCompleted,
			// A valid line this reader does not understand
			Unknown
		}

		private sealed class JournalContent
		{
			public readonly List<KeyValuePair<Guid, string>> Entries = new List<KeyValuePair<Guid, string>>();

			public bool ScanCompleted;
			public long ValidLength;
			public bool TailInvalid;
			public string Detail;
		}

		// Same shape the tracking index already used on disk
		private sealed class LegacyIndex
		{
			public Dictionary<Guid, string> Entries { get; set; }
			public DateTime LastUpdate { get; set; }
		}

		#endregion Nested types
	}
}
