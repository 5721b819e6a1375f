namespace GarnoNor.Config
{
    /// <summary>
    /// How the configuration of an instance was saved in the instances file.
    /// </summary>
    public enum InstanceConfigFormat
    {
        Empty,
        /// <summary>
        /// Entries in this format are rewritten protected by Load.
        /// </summary>
        Clear,     // the configuration is readable, the file was saved by a version without the protection of Windows
        Other,     // another encryption format, opened by the derived classes
        /// <summary>
        /// Protected with the Windows user or machine protection; never rewritten by Load.
        /// </summary>
        Protected
    }
}
