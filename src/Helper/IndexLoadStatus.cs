namespace GarnoNor.Helper
{
    /// <summary>
    /// How the file of an index loaded.
    /// </summary>
    public enum IndexLoadStatus
    {
        Loaded,
        Missing,
        Corrupted,
        /// <summary>
        /// Distinct from Loaded: the index was already loaded before this attempt.
        /// </summary>
        AlreadyLoaded,
        /// <summary>
        /// The file could not be opened right now: it is kept, the index stays unloaded and Load
        /// can be called again.
        /// </summary>
        Unavailable
    }
}
