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
        AlreadyLoaded
    }
}
