/*
 * Holds the outcome of loading an index as plain settable properties, with no logic or checks of
 * its own.
 */
using System;

namespace GarnoNor.Helper
{
    public class IndexLoadResult
    {
        public IndexLoadStatus Status { get; set; }
        public int EntriesCount { get; set; }
        public bool TailRepaired { get; set; }
        public bool MigratedFromLegacy { get; set; }
        public bool ScanRequired { get; set; }
        public string Detail { get; set; }
        public Exception Error { get; set; }
    }
}
