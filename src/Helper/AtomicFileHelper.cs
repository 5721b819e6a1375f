using System;
using System.IO;
using System.Threading;

namespace GarnoNor.Helper
{
    /// <summary>
    /// Atomic write primitives for files that must never be observed half-written.
    ///
    /// Write semantics
    /// ----------------
    /// A write targets a full candidate for the final path after committing. On NTFS the commit uses
    /// File.Replace, which sets the previous committed version aside as the ".replaced" file when
    /// requested; that file is wiped as far as possible after the commit. When no previous version
    /// exists the candidate is moved into place with File.Move.
    ///
    /// A reader never observes a half-written final path through this commit sequence: the only
    /// boundary is a crash - power loss or a hard process kill - between WriteThrough returning and
    /// File.Replace: the previous committed version has then been moved aside and the new candidate
    /// is not committed yet, so at startup neither data file exists while a ".writing" or
    /// ".replaced" file still does. Callers restore their integrity with RecoverInterruptedWrite.
    /// </summary>
    public static class AtomicFileHelper
    {
        /// <summary>
        /// Suffix of the file holding the candidate being written. Files carrying this suffix are
        /// considered incomplete until the commit finishes and the file is moved away.
        /// </summary>
        public const string TempSuffix = ".writing";
        /// <summary>
        /// Suffix of the previous committed version, set aside by File.Replace during the commit.
        /// </summary>
        public const string ReplacedSuffix = ".replaced";
        /// <summary>
        /// Read and write buffer size. It also caps the zero buffer in WipeAndDelete at 64 KiB.
        /// </summary>
        private const int _BufferSize = 65536;
        /// <summary>
        /// Number of tries for the commit, and later for wiping the replaced file.
        /// </summary>
        private const int _MaxCommitAttempts = 5;
        /// <summary>
        /// Base delay. Commit retries wait 150, 300, 450 and 600 ms, about 1.5 s in all; there is
        /// no wait after the last try.
        /// </summary>
        private const int _CommitRetryDelayMs = 150;

        /// <summary>
        /// Writes a file atomically: streams the content to a candidate file for the final path,
        /// flushes it through to the device (FileStream.Flush(true) maps to FlushFileBuffers), and
        /// commits it.
        /// The previous committed version is taken aside by File.Replace as the ".replaced" file; it
        /// is wiped as far as possible after the commit when <paramref name="wipeReplacedFile"/> is
        /// true, or kept for manual review when wiping fails. When no previous version exists the
        /// candidate is moved into place with File.Move.
        /// A reader can only observe a broken final path through this sequence after a crash - power
        /// loss or a hard process kill - between WriteThrough returning and File.Replace.
        /// </summary>
        /// <returns>Null on success; the exception otherwise. On failure no temporary file is left
        /// behind whenever the final path holds a committed version.</returns>
        public static Exception Write(string path, Action<Stream> writeContent, bool wipeReplacedFile)
        {
            if (string.IsNullOrEmpty(path)) {
                return new ArgumentNullException(nameof(path));
            }
            if (writeContent == null) {
                return new ArgumentNullException(nameof(writeContent));
            }

            // RecoverInterruptedWrite derives the same name, so both suffixes must stay in step
            // with it.
            string tempPath = path + TempSuffix;
            bool tempComplete = false;
            try {
                // FileMode.Create truncates a ".writing" file left by an earlier crash.
                // FileShare.None keeps other processes from opening the candidate while it is
                // written.
                using (FileStream stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, _BufferSize)) {
                    writeContent(stream);
                    // The candidate must reach the device before the commit renames it. Otherwise
                    // a crash could leave the final path naming data that was never persisted.
                    stream.Flush(flushToDisk: true);
                }
                // This is set only after the stream is disposed, so an exception from writeContent
                // or the flush leaves it false.
                tempComplete = true;
                // A null replaced path makes File.Replace keep no backup, so nothing is wiped
                // afterwards.
                string replacedPath = wipeReplacedFile ? path + ReplacedSuffix : null;
                Commit(tempPath, path, replacedPath);
                return null;
            }
            catch (Exception ex) {
                // The temporary file is removed whenever the commit did not move it; a failed commit
                // that left it in place is deleted too, since it is not a candidate anymore.
                if (!tempComplete || File.Exists(path)) {
                    // A complete candidate is kept when the final path is missing, because it may
                    // then be the only copy of the data; RecoverInterruptedWrite decides about it
                    // later.
                    TryDelete(tempPath);
                }
                return ex;
            }
        }

        /// <summary>
        /// Atomically writes the full byte content to "<paramref name="path"/>".
        /// </summary>
        /// <returns>Null on success; the exception otherwise.</returns>
        public static Exception WriteAllBytes(string path, byte[] content, bool wipeReplacedFile)
        {
            if (content == null) {
                return new ArgumentNullException(nameof(content));
            }
            return Write(path, stream => {
                stream.Write(content, 0, content.Length);
            }, wipeReplacedFile);
        }

        /// <summary>
        /// Recovers the integrity of a file left without a committed version by an interruption
        /// between WriteThrough and File.Replace (crash boundary): File.Replace moved the previous
        /// committed version to "<paramref name="path"/>" + ReplacedSuffix without completing the
        /// commit, and WriteThrough returning leaves "<paramref name="path"/>" + TempSuffix behind.
        /// The ".writing" file is the newer version only when "<paramref name="isCompleteFile"/>"
        /// evidences a complete content; otherwise the ".replaced" version is restored. The leftover
        /// ".writing" file is discarded afterwards, and the ".replaced" version is wiped once the
        /// final path holds the committed version.
        /// </summary>
        /// <returns>Null on success; the exception otherwise.</returns>
        public static Exception RecoverInterruptedWrite(string path, Func<string, bool> isCompleteFile)
        {
            if (string.IsNullOrEmpty(path)) {
                return new ArgumentNullException(nameof(path));
            }

            try {
                string tempPath = path + TempSuffix;
                string replacedPath = path + ReplacedSuffix;
                if (!File.Exists(path)) {
                    // The candidate is trusted only when the predicate confirms it. With a null
                    // predicate the ".replaced" version always wins.
                    if (File.Exists(tempPath) && isCompleteFile != null && isCompleteFile(tempPath)) {
                        File.Move(tempPath, path);
                    }
                    else if (File.Exists(replacedPath)) {
                        // This restores the last committed version when no verified candidate
                        // exists.
                        File.Move(replacedPath, path);
                    }
                }
                // After a move into place this finds nothing. Otherwise it drops a candidate that
                // was not chosen.
                TryDelete(tempPath);
                //The committing was interrupted after the move of the committed version to the backup.
                if (File.Exists(path) && File.Exists(replacedPath)) {
                    return WipeAndDelete(replacedPath);
                }
                return null;
            }
            catch (Exception ex) {
                return ex;
            }
        }

        /// <summary>
        /// Overwrites the file with zeroes, flushes it through to the device (FileStream.Flush(true)
        /// maps to FlushFileBuffers) and deletes it. Best effort - returns the first failure but never
        /// throws, so it can also be invoked from a finally block.
        /// </summary>
        public static Exception WipeAndDelete(string path)
        {
            if (string.IsNullOrEmpty(path)) {
                return new ArgumentNullException(nameof(path));
            }

            Exception firstFailure = null;
            try {
                if (!File.Exists(path)) {
                    return null;
                }
                // Clears a read-only attribute so the file can be opened for writing and then
                // deleted.
                File.SetAttributes(path, FileAttributes.Normal);
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None)) {
                    long remainingBytes = stream.Length;
                    // The buffer holds at least 1 and at most 65536 bytes. A 10-byte file gets a
                    // 10-byte buffer. A 200000-byte file is written as three 65536-byte chunks
                    // plus 3392 bytes.
                    byte[] zeroes = new byte[(int)Math.Min(Math.Max(remainingBytes, 1L), _BufferSize)];
                    while (remainingBytes > 0L) {
                        int chunk = (int)Math.Min(remainingBytes, zeroes.Length);
                        stream.Write(zeroes, 0, chunk);
                        remainingBytes -= chunk;
                    }
                    // The zeroes reach the device before the delete, so the delete does not simply
                    // drop cached writes.
                    stream.Flush(flushToDisk: true);
                }
            }
            catch (Exception ex) {
                firstFailure = ex;
            }
            try {
                // Deletion is attempted even when the wipe failed.
                File.Delete(path);
            }
            catch (Exception ex) {
                firstFailure = ex;
            }
            //Reports the surviving file only, which is how a read-only or locked ".replaced" file
            //that could not be wiped or deleted gets detected by the caller.
            if (!File.Exists(path)) {
                return null;
            }
            return firstFailure ?? new IOException($"Unable to delete the file {path}");
        }

        private static void Commit(string tempPath, string path, string replacedPath)
        {
            Exception lastError = null;
            for (int attempt = 0; attempt < _MaxCommitAttempts; attempt++) {
                try {
                    // The first try never skips. A later try treats a missing candidate plus an
                    // existing final path as already committed.
                    if (attempt > 0 && !File.Exists(tempPath) && File.Exists(path)) {
                        //A previous attempt moved the candidate into place before failing at the
                        //cleanup of the replaced file.
                        lastError = null;
                        break;
                    }
                    if (File.Exists(path)) {
                        if (replacedPath != null) {
                            // Removes a ".replaced" file left by an earlier run before
                            // File.Replace creates a new one.
                            WipeAndDelete(replacedPath);
                        }
                        // Passing true makes File.Replace ignore metadata merge errors such as
                        // attributes and ACLs.
                        File.Replace(tempPath, path, replacedPath, true);
                    }
                    else {
                        // With no committed version there is nothing to set aside, so a plain move
                        // is enough.
                        File.Move(tempPath, path);
                    }
                    lastError = null;
                    break;
                }
                catch (IOException ex) {
                    lastError = ex;
                }
                catch (UnauthorizedAccessException ex) {
                    //On Windows File.Replace and File.Move fail with an IOException as well, but this
                    //covers the explicit access denial too.
                    lastError = ex;
                }
                if (attempt < _MaxCommitAttempts - 1) {
                    Thread.Sleep(_CommitRetryDelayMs * (attempt + 1));
                }
            }
            if (lastError != null) {
                //When the commit moved the committed version aside without placing the candidate,
                //the committed version is put back at the final path.
                if (!File.Exists(path) && replacedPath != null && File.Exists(replacedPath)) {
                    try {
                        File.Move(replacedPath, path);
                    }
                    catch (Exception) {
                        //The committed version remains at the replaced path for manual recovery.
                    }
                }
                throw lastError;
            }
            if (replacedPath != null) {
                //The previous committed version is wiped, retried a few times before leaving the
                //replaced file for manual recovery.
                for (int attempt = 0; attempt < _MaxCommitAttempts; attempt++) {
                    // Wipe failures after a successful commit are not thrown. The new version is
                    // already in place.
                    if (WipeAndDelete(replacedPath) == null) {
                        break;
                    }
                    Thread.Sleep(_CommitRetryDelayMs);
                }
            }
        }

        private static void TryDelete(string path)
        {
            try {
                if (File.Exists(path)) {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
            }
            catch (Exception) {
                //Best effort only - leftover temporary files are removed on the next recovery pass.
            }
        }
    }
}
