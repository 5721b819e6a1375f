using System;
using System.IO;
using System.Text;
using GarnoNor.Helper;
using Xunit;

namespace GarnoNor.Tests
{
    public class AtomicFileHelperTests : TempFolder
    {
        private string FilePath => Path.Combine(Folder, "data.bin");
        private string Writing => FilePath + AtomicFileHelper.TempSuffix;
        private string Replaced => FilePath + AtomicFileHelper.ReplacedSuffix;

        [Fact]
        public void A_write_replaces_the_file_without_leftovers_and_a_wipe_deletes_it()
        {
            Assert.Null(AtomicFileHelper.WriteAllBytes(FilePath, Encoding.UTF8.GetBytes("first"), true));
            Assert.Null(AtomicFileHelper.WriteAllBytes(FilePath, Encoding.UTF8.GetBytes("second"), true));

            Assert.Equal("second", File.ReadAllText(FilePath));
            Assert.False(File.Exists(Writing));
            Assert.False(File.Exists(Replaced));

            Assert.Null(AtomicFileHelper.WipeAndDelete(FilePath));
            Assert.False(File.Exists(FilePath));
        }

        [Fact]
        public void A_failed_write_leaves_the_committed_file_and_no_candidate()
        {
            File.WriteAllText(FilePath, "kept");

            Exception error = AtomicFileHelper.Write(FilePath, stream => throw new InvalidOperationException("disk"), true);

            Assert.IsType<InvalidOperationException>(error);
            Assert.Equal("kept", File.ReadAllText(FilePath));
            Assert.False(File.Exists(Writing));
        }

        [Fact]
        public void Recovery_restores_the_verified_candidate_or_else_the_replaced_copy()
        {
            File.WriteAllText(Writing, "new");
            File.WriteAllText(Replaced, "old");
            Assert.Null(AtomicFileHelper.RecoverInterruptedWrite(FilePath, path => File.ReadAllText(path) == "new"));
            Assert.Equal("new", File.ReadAllText(FilePath));
            Assert.False(File.Exists(Replaced));

            File.Delete(FilePath);
            File.WriteAllText(Writing, "torn");
            File.WriteAllText(Replaced, "old");
            Assert.Null(AtomicFileHelper.RecoverInterruptedWrite(FilePath, path => false));
            Assert.Equal("old", File.ReadAllText(FilePath));
            Assert.False(File.Exists(Writing));
        }
    }
}
