/*
 * Tests TrackingIndexFile, a journal on disk that mirrors a Guid-to-path dictionary owned by the
 * caller, together with a flag for whether a full scan has completed. Load fills that dictionary
 * and reports a status, TryAdd queues entries, Flush appends them, Rewrite compacts the journal,
 * and the scan calls decide when a rebuild may run. The tests cover reload, a torn tail,
 * corruption, a file locked by another process, migration from an older JSON index, and a journal
 * altered from outside.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using GarnoNor.Helper;
using Xunit;

namespace GarnoNor.Tests
{
    public class TrackingIndexFileTests : TempFolder
    {
        private string IndexPath => Path.Combine(Folder, "index.journal");
        private string LegacyPath => Path.Combine(Folder, "index.json");

        /// <summary>
        /// Each call gives a new instance over the same paths with an empty dictionary, as a
        /// restarted process would see it.
        /// </summary>
        private TrackingIndexFile Open(out ConcurrentDictionary<Guid, string> entries)
        {
            entries = new ConcurrentDictionary<Guid, string>();
            return new TrackingIndexFile(IndexPath, LegacyPath, entries);
        }

        /// <summary>
        /// Writes one entry to disk and returns the instance, so tests start from a valid journal.
        /// </summary>
        private TrackingIndexFile Loaded(Guid id, string path)
        {
            TrackingIndexFile index = Open(out _);
            index.Load();
            Assert.True(index.TryAdd(id, path));
            Assert.Null(index.Flush());
            return index;
        }

        [Fact]
        public void Entries_and_the_completed_scan_are_journaled_and_load_back()
        {
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();
            TrackingIndexFile index = Open(out _);
            // Rewrite before Load returns InvalidOperationException, so Load must come first.
            Assert.IsType<InvalidOperationException>(index.Rewrite());
            Assert.Equal(IndexLoadStatus.Missing, index.Load().Status);
            Assert.Equal(IndexLoadStatus.AlreadyLoaded, index.Load().Status);

            Assert.True(index.TryAdd(first, @"C:\Data\a.pec"));
            // A duplicate id is refused and the first path kept; a path containing a newline is
            // refused, and the same id can still be added with a valid path.
            Assert.False(index.TryAdd(first, @"C:\Data\other.pec"));
            Assert.False(index.TryAdd(second, "bad\npath"));
            Assert.True(index.TryAdd(second, @"C:\Data\b.pec"));
            Assert.True(index.TryBeginScan());
            Assert.False(index.TryBeginScan());
            // After CompleteScan nothing is pending, so completing the scan also writes out the
            // queued entries.
            Assert.Null(index.CompleteScan());
            Assert.Equal(0, index.PendingCount);
            Assert.Null(index.Rewrite());

            TrackingIndexFile reopened = Open(out var entries);
            IndexLoadResult result = reopened.Load();

            Assert.Equal(IndexLoadStatus.Loaded, result.Status);
            // The completed scan is persisted, so a reload needs no new scan.
            Assert.False(result.ScanRequired);
            Assert.Equal(@"C:\Data\b.pec", entries[second]);
            Assert.Equal(2, entries.Count);
        }

        [Fact]
        public void An_aborted_scan_is_not_retried_before_its_delay()
        {
            TrackingIndexFile index = Open(out _);
            index.Load();
            // An hour-long delay makes sure any retry inside the test comes too early.
            index.ScanRetryDelay = TimeSpan.FromHours(1);

            Assert.True(index.TryBeginScan());
            // AbortScan leaves the index incomplete and blocks TryBeginScan until the delay has
            // passed.
            index.AbortScan();

            Assert.False(index.TryBeginScan());
            Assert.False(index.IsComplete);
        }

        [Fact]
        public void A_torn_tail_is_cut_off_and_the_entries_before_it_kept()
        {
            Guid id = Guid.NewGuid();
            Loaded(id, "a.pec");
            long length = new FileInfo(IndexPath).Length;
            // Appends a partial record with no line end, as an interrupted write would leave.
            File.AppendAllText(IndexPath, "0badc0de E torn");

            IndexLoadResult result = Open(out var entries).Load();

            Assert.Equal(IndexLoadStatus.Loaded, result.Status);
            Assert.True(result.TailRepaired);
            // Load truncates the file back to its length before the partial record.
            Assert.Equal(length, new FileInfo(IndexPath).Length);
            Assert.Equal("a.pec", entries[id]);
        }

        [Fact]
        public void A_corrupted_journal_is_deleted_and_rebuilt()
        {
            Loaded(Guid.NewGuid(), "a.pec");
            byte[] content = File.ReadAllBytes(IndexPath);
            // Flipping one bit in the first byte spoils the journal, which Load must detect.
            content[0] ^= 1;
            File.WriteAllBytes(IndexPath, content);

            IndexLoadResult result = Open(out _).Load();

            Assert.Equal(IndexLoadStatus.Corrupted, result.Status);
            // A corrupted journal asks for a scan and is deleted, so the next Load starts a new
            // empty journal and reports Loaded.
            Assert.True(result.ScanRequired);
            IndexLoadResult rebuilt = Open(out var entries).Load();
            Assert.Equal(IndexLoadStatus.Loaded, rebuilt.Status);
            Assert.Empty(entries);
        }

        [Fact]
        public void A_journal_held_by_another_process_is_kept_and_loaded_once_free()
        {
            Guid id = Guid.NewGuid();
            Loaded(id, "a.pec");
            TrackingIndexFile index = Open(out var entries);

            // An exclusive handle makes the file unreadable; Load reports Unavailable without
            // deleting it.
            using (new FileStream(IndexPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.Equal(IndexLoadStatus.Unavailable, index.Load().Status);

            // The same instance loads once the handle is released, so Unavailable does not mark
            // the instance as loaded.
            Assert.Equal(IndexLoadStatus.Loaded, index.Load().Status);
            Assert.Equal("a.pec", entries[id]);
        }

        [Fact]
        public void The_legacy_json_index_is_migrated_then_deleted()
        {
            Guid id = Guid.NewGuid();
            // Older format: a JSON object with an Entries map and a LastUpdate field.
            File.WriteAllText(LegacyPath, "{\"Entries\":{\"" + id + "\":\"old.pec\"},\"LastUpdate\":\"2024-01-01T00:00:00\"}");

            IndexLoadResult result = Open(out _).Load();

            Assert.True(result.MigratedFromLegacy);
            Assert.Null(result.Error);
            // After migration the JSON file is gone and the journal holds its entries with the
            // scan marked done.
            Assert.False(File.Exists(LegacyPath));
            IndexLoadResult reloaded = Open(out var entries).Load();
            Assert.False(reloaded.ScanRequired);
            Assert.Equal("old.pec", entries[id]);
        }

        [Fact]
        public void A_journal_changed_from_outside_is_written_again_from_memory()
        {
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();
            TrackingIndexFile index = Loaded(first, "a.pec");
            // Foreign text makes the journal differ from what this instance last wrote.
            File.AppendAllText(IndexPath, "outside\n");

            Assert.True(index.TryAdd(second, "b.pec"));
            // The first Flush detects the change and returns IOException; the second rewrites the
            // journal from memory, keeping both entries and dropping the foreign text.
            Assert.IsType<IOException>(index.Flush());
            Assert.Null(index.Flush());

            TrackingIndexFile reopened = Open(out var entries);
            Assert.Equal(IndexLoadStatus.Loaded, reopened.Load().Status);
            Assert.Equal(2, entries.Count);
            Assert.DoesNotContain("outside", File.ReadAllText(IndexPath, Encoding.UTF8));
        }
    }
}
