using System;
using System.IO;

namespace GarnoNor.Tests
{
    /// <summary>
    /// A folder of the test's own, deleted after it.
    /// </summary>
    public abstract class TempFolder : IDisposable
    {
        protected readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "garnonor-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(Folder, true);
    }
}
