/*
 * The tests drive a CoffeeFile's Writer directly: SetSaveParameter gives it a target path, this
 * class as the IFileTransfer and a cancellation token, then DataProgress chunks are pushed into
 * Writer.OnDataReceived. Each test checks the bytes left on disk and the reports collected through
 * OnFileTransfered.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BelsaNex.Storage;
using CoffeeShare.Common;
using Xunit;

namespace MateTrans.Tests.BelsaNex
{
    public class CoffeeFileWriterTests : IFileTransfer
    {
        private readonly List<(bool cancelled, bool done, string localPath)> mReports = new List<(bool, bool, string)>();

        public void OnFileTransfered(TransferRecord record, DataProgress p)
        {
            // A report counts as done once Transfered reaches Count, so 2 of 5 gives false and 5
            // of 5 gives true.
            mReports.Add((p.Cancled, p.Transfered >= p.Count, record.File.LocalPath));
        }

        private static CoffeeFile NewFile()
        {
            return new CoffeeFile(1, 0x7FFFFFFF, 5, 9, new CoffeeFileBasicProperties { Name = "a.bin" });
        }

        [Fact]
        public void ChunksAreWrittenAndLocalPathIsSetBeforeTheLastReport()
        {
            string path = Path.GetTempFileName();
            CoffeeFile f = NewFile();
            Assert.True(f.SetSaveParameter(path, this, CancellationToken.None));
            byte[] data = { 1, 2, 3, 4, 5 };
            f.Writer.OnDataReceived(new DataProgress { Data = data, Length = 2, Transfered = 2, Count = 5 });
            f.Writer.OnDataReceived(new DataProgress { Data = data, Offset = 2, Length = 3, Transfered = 5, Count = 5 });
            Assert.Equal(data, File.ReadAllBytes(path));
            // Only the final report carries the file's local path; the earlier one still sees
            // null.
            Assert.Equal(new[] { (false, false, (string)null), (false, true, path) }, mReports);
            File.Delete(path);
        }

        [Fact]
        public void ZeroSizeFileIsCreatedAndCancelDeletesThePartialFile()
        {
            string empty = Path.GetTempFileName(), partial = Path.GetTempFileName();
            CoffeeFile f = NewFile();
            f.SetSaveParameter(empty, this, CancellationToken.None);
            // An all-default DataProgress has Transfered 0 and Count 0, and it must still leave a
            // zero-length file.
            f.Writer.OnDataReceived(new DataProgress());
            Assert.Equal(0, new FileInfo(empty).Length);
            var cts = new CancellationTokenSource();
            // The same CoffeeFile is pointed at a second path, this time with a token that can be
            // cancelled.
            f.SetSaveParameter(partial, this, cts.Token);
            f.Writer.OnDataReceived(new DataProgress { Data = new byte[4], Length = 4, Transfered = 4, Count = 8 });
            // Cancelling after 4 of 8 bytes must remove the partial file, and the third report
            // recorded must be flagged cancelled.
            cts.Cancel();
            Assert.False(File.Exists(partial));
            Assert.True(mReports[2].cancelled);
            File.Delete(empty);
        }
    }
}
