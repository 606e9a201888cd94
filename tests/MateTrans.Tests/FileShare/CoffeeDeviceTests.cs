/*
 * Runs CoffeeDevice against PhoneProcess, whose served folder each test fills with Put and checks
 * on disk afterwards. Navigation hands items to a callback, so List gathers them and asserts the
 * navigation reported success, Browse lists one folder under a chosen policy, and Find walks the
 * categories and then the inbox, after which InBox.Children holds the listed entries. Sink takes
 * the transfer and file-change callbacks, recording progress, optionally acting on each chunk and
 * capturing the first added file. The tests cover opening, browsing and refresh, saving, sending,
 * deleting, change notices, dead ports and silent peers, a lost phone, cancellation and names that
 * would leave the target folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelsaNex.Storage;
using CoffeeShare.Common;
using Xunit;

namespace MateTrans.Tests.FileShare
{
    /// <summary>CoffeeDevice's jobs as FileShareManager calls them, against the phone stand-in serving a temp folder.</summary>
    [Collection("MtpSecurity")]
    public class CoffeeDeviceTests
    {
        /// <summary>
        /// Progress is added under a lock, and OnChunk runs only after the chunk is recorded, so a
        /// test can act on the first chunk through a one-time flag.
        /// </summary>
        private sealed class Sink : IFileTransfer, ICoffeeFileChanged
        {
            public readonly List<DataProgress> Progress = new List<DataProgress>();
            /// <summary>
            /// TrySetResult keeps only the first added file; later ones are ignored.
            /// </summary>
            public readonly TaskCompletionSource<CoffeeFile> Added = new TaskCompletionSource<CoffeeFile>();
            public Action<DataProgress> OnChunk;
            public void OnFileTransfered(TransferRecord record, DataProgress progress) { lock (Progress) Progress.Add(progress); OnChunk?.Invoke(progress); }
            public void OnFileAdded(CoffeeFile file) => Added.TrySetResult(file);
            public void OnFileDeleted(CoffeeFile file) { }
        }

        private static async Task<List<CoffeeFile>> List(Func<OnCoffeeFileReceived, Task<bool>> navigate)
        {
            List<CoffeeFile> files = new List<CoffeeFile>();
            // Null items handed to the callback are skipped, and the navigation itself must report
            // success.
            Assert.True(await navigate((f, t) => { if (f != null) lock (files) files.Add(f); }));
            return files;
        }

        private static Task<List<CoffeeFile>> Browse(CoffeeDevice device, CoffeeFile folder, CoffeeDevice.NavigatePolicy policy = CoffeeDevice.NavigatePolicy.NONE)
        {
            // NONE is the default policy; the refresh tests pass LOCAL_REFRESH, FULL_REFRESH or
            // UpdateAll instead.
            return List(cb => device.NavigateFolderAsync(folder, cb, policy, CancellationToken.None));
        }

        private static async Task<CoffeeFile> Find(CoffeeDevice device, string name)
        {
            await List(device.NavigateCategoriesAsync);
            // Single fails the test if the name is missing from the inbox or appears more than
            // once.
            return (await Browse(device, device.InBox)).Single(f => f.BasicProperties.Name == name);
        }

        [Fact]
        public async Task OpenListsStoragesCategoriesAndInbox()
        {
            using (PhoneProcess phone = new PhoneProcess())
            {
                phone.Put("a.jpg", 10);
                phone.Put("song.mp3", 10);
                phone.Put("sub/b.png", 10);
                phone.Put("sub/c.pdf", 10);
                phone.Put("sub/d.txt", 10);
                CoffeeDevice device = await phone.Open(true);

                // The one physical storage is named after the served folder.
                Assert.Equal(Path.GetFileName(phone.Folder), device.GetPhysicalStorages().Single().Root.BasicProperties.Name);
                List<CoffeeFile> categories = await List(device.NavigateCategoriesAsync);
                // Six categories in a fixed handle order, shown in hex with their child counts
                // from the five files put.
                Assert.Equal(new[] { "7FFFFFFF:2", "7FFFFFFE:1", "7FFFFFFD:0", "7FFFFFFC:2", "7FFFFFFB:0", "7FFFFFFA:0" },
                    categories.Select(c => c.Handle.ToString("X") + ":" + c.BasicProperties.ChildNum));
                // The inbox counts 3 entries of its own, a.jpg, song.mp3 and sub; the files inside
                // sub are not among them.
                Assert.Equal((Path.GetFileName(phone.Folder), 3), (device.InBox.BasicProperties.Name, device.InBox.BasicProperties.ChildNum_No_Cate));
                // A second PC session on the open share gets 0x2004 with the phone's session and goes on.
                await phone.Open(true);
            }
        }

        [Fact]
        public async Task BrowseFoldersAlbumsAndCachedThumbnails()
        {
            using (PhoneProcess phone = new PhoneProcess())
            {
                // Put returns the file's path under the served folder; its bytes are kept so the
                // cached thumbnail can be compared after the file changes.
                string picture = phone.Put("a.jpg", 100);
                byte[] thumb = File.ReadAllBytes(picture);
                phone.Put("song.mp3", 20);
                phone.Put("sub/b.png", 30);
                phone.Put("sub/c.txt", 40);
                CoffeeDevice device = await phone.Open(false);
                List<CoffeeFile> categories = await List(device.NavigateCategoriesAsync);

                CoffeeFile pictures = categories.Single(c => c.Handle == (uint)CoffeeFileCategory.CATEGORY_PICTURE);
                // With virtual navigation the picture category lists albums, the folders that hold
                // pictures.
                pictures.IsVirtualNavigate = true;
                List<CoffeeFile> albums = await Browse(device, pictures);
                // The albums are the served folder itself, for a.jpg, and sub, for b.png.
                Assert.Equal(new[] { Path.GetFileName(phone.Folder), "sub" }, albums.Select(f => f.BasicProperties.Name));
                albums[1].IsVirtualNavigate = true;
                // sub holds b.png and c.txt: one picture counted in ChildNum, two entries in
                // ChildNum_No_Cate.
                Assert.Equal((1, 2), (albums[1].BasicProperties.ChildNum, albums[1].BasicProperties.ChildNum_No_Cate));
                Assert.Equal(new[] { "b.png" }, (await Browse(device, albums[1])).Select(f => f.BasicProperties.Name));
                // The album's thumbnail must be the bytes of its picture.
                Assert.Equal(File.ReadAllBytes(Path.Combine(phone.Folder, "sub", "b.png")), albums[1].BasicProperties.Thumbnail);

                List<CoffeeFile> inbox = await Browse(device, device.InBox);
                // Inbox entries as name, size and folder flag; the folder sub reports size 0.
                Assert.Equal(new[] { "a.jpg:100:False", "song.mp3:20:False", "sub:0:True" }, inbox.Select(f => f.BasicProperties.Name + ":" + f.BasicProperties.Size + ":" + f.BasicProperties.IsFolder));
                Assert.Equal(thumb, inbox[0].BasicProperties.Thumbnail);
                // The MP3 has no thumbnail but does have a MIME type.
                Assert.Null(inbox[1].BasicProperties.Thumbnail);
                Assert.Equal("audio/mpeg", inbox[1].BasicProperties.MimeType);

                // a.jpg is rewritten to 3 bytes and song.mp3 deleted on disk, so each refresh
                // policy can be checked against the change.
                File.WriteAllBytes(picture, new byte[] { 1, 2, 3 });
                File.Delete(Path.Combine(phone.Folder, "song.mp3"));
                // LOCAL_REFRESH drops the deleted song.mp3 from the listing.
                Assert.Equal(new[] { "a.jpg", "sub" }, (await Browse(device, device.InBox, CoffeeDevice.NavigatePolicy.LOCAL_REFRESH)).Select(f => f.BasicProperties.Name));
                inbox = await Browse(device, device.InBox, CoffeeDevice.NavigatePolicy.FULL_REFRESH);
                // FULL_REFRESH picks up a.jpg's new 3-byte size, while the thumbnail stays the
                // bytes cached before the change.
                Assert.Equal(3UL, inbox[0].BasicProperties.Size);
                Assert.Equal(thumb, inbox[0].BasicProperties.Thumbnail);
            }
        }

        [Fact]
        public async Task AFolderOpenedFromTheInboxAfterItsAlbumListsAllItsFiles()
        {
            using (PhoneProcess phone = new PhoneProcess())
            {
                // Holiday holds two pictures and one text file, so its album view and its folder
                // view differ.
                phone.Put("Holiday/beach.png", 10);
                phone.Put("Holiday/sunset.jpg", 20);
                phone.Put("Holiday/itinerary.txt", 30);
                CoffeeDevice device = await phone.Open(false);
                CoffeeFile pictures = (await List(device.NavigateCategoriesAsync)).Single(c => c.Handle == (uint)CoffeeFileCategory.CATEGORY_PICTURE);
                pictures.IsVirtualNavigate = true;
                CoffeeFile album = (await Browse(device, pictures)).Single();
                album.IsVirtualNavigate = true;
                // Through the album only the two pictures appear.
                Assert.Equal(new[] { "beach.png", "sunset.jpg" }, (await Browse(device, album)).Select(f => f.BasicProperties.Name));

                CoffeeFile holiday = (await Browse(device, device.InBox)).Single();
                // The same folder opened from the inbox with virtual navigation off must list all
                // three files, even though the album was browsed first.
                holiday.IsVirtualNavigate = false;
                Assert.Equal(new[] { "beach.png", "itinerary.txt", "sunset.jpg" }, (await Browse(device, holiday)).Select(f => f.BasicProperties.Name));
                album.IsVirtualNavigate = true;
                // Browsing the album again still gives only the pictures, so neither view
                // overwrites the other.
                Assert.Equal(new[] { "beach.png", "sunset.jpg" }, (await Browse(device, album)).Select(f => f.BasicProperties.Name));
            }
        }

        [Fact]
        public async Task AFileRefreshedInItsFolderIsSeenFromItsCategory()
        {
            using (PhoneProcess phone = new PhoneProcess())
            {
                string notes = phone.Put("Documents/notes.txt", 10);
                CoffeeDevice device = await phone.Open(false);
                CoffeeFile documents = (await List(device.NavigateCategoriesAsync)).Single(c => c.Handle == (uint)CoffeeFileCategory.CATEGORY_DOCUMENT);
                CoffeeFile folder = (await Browse(device, device.InBox)).Single();
                // Browsing the folder loads notes.txt into it before the file changes.
                await Browse(device, folder);

                // The file grows on disk from 10 to 25 bytes.
                File.WriteAllBytes(notes, new byte[25]);
                Assert.Equal(25UL, (await Browse(device, folder, CoffeeDevice.NavigatePolicy.UpdateAll)).Single().BasicProperties.Size);
                // The documents category, browsed without a refresh policy, must show the 25 bytes
                // learned through the folder.
                Assert.Equal(25UL, (await Browse(device, documents)).Single().BasicProperties.Size);
            }
        }

        [Fact]
        public async Task SaveFilesAndFoldersToALocalFolder()
        {
            using (PhoneProcess phone = new PhoneProcess())
            {
                // 200 * 1024 = 204800 bytes, the size the last progress report has to show.
                string big = phone.Put("big.bin", 200 * 1024);
                phone.Put("empty.txt", 0);
                phone.Put("dir/x.txt", 5);
                phone.Put("dir/deeper/y.txt", 6);
                CoffeeDevice device = await phone.Open(true);
                // Find is used for its walk through categories and inbox; the file itself is taken
                // from the inbox list below.
                await Find(device, "big.bin");
                List<CoffeeFile> inbox = await Browse(device, device.InBox);
                Sink sink = new Sink();

                CoffeeFile file = inbox.Single(f => f.BasicProperties.Name == "big.bin");
                // The save goes to the device's own cache path for this file.
                string cached = device.GetCachePath(file);
                Assert.True(await device.SaveFileAsync(file, cached, sink, CancellationToken.None));
                Assert.Equal(File.ReadAllBytes(big), File.ReadAllBytes(cached));
                // After the save the file's LocalPath points at the cached copy and the last
                // progress shows all 204800 bytes.
                Assert.Equal((cached, 200UL * 1024), (file.LocalPath, sink.Progress.Last().Transfered));

                CoffeeFile dir = inbox.Single(f => f.BasicProperties.Name == "dir");
                await Browse(device, dir);
                // Both levels of dir are browsed before saving, so dir.Children already holds the
                // deeper folder.
                await Browse(device, dir.Children.Single(f => f.BasicProperties.IsFolder));
                // The target sits beside the served folder, outside what the phone serves.
                string target = Directory.CreateDirectory(Path.Combine(phone.Folder, "..", Path.GetFileName(phone.Folder) + "-saved")).FullName;
                try
                {
                    Assert.True(await device.SaveFilesAsync(new List<CoffeeFile> { dir, inbox.Single(f => f.BasicProperties.Name == "empty.txt") }, target, sink, CancellationToken.None));
                    // The folder structure is kept: both nested files land under dir, and the
                    // empty file is saved at 0 bytes.
                    Assert.Equal(new[] { "dir/deeper/y.txt:6", "dir/x.txt:5", "empty.txt:0" },
                        Directory.GetFiles(target, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(target, f) + ":" + new FileInfo(f).Length).OrderBy(s => s));
                    // A file the phone no longer has fails its folder and the folders above it.
                    File.Delete(Path.Combine(phone.Folder, "dir", "deeper", "y.txt"));
                    // Only dir is saved again, into the target that already holds the earlier
                    // copy, and the result must be false.
                    Assert.False(await device.SaveFilesAsync(new List<CoffeeFile> { dir }, target, sink, CancellationToken.None));
                }
                finally
                {
                    // Removes the target even when an assertion above fails.
                    Directory.Delete(target, true);
                }
            }
        }

        [Fact]
        public async Task SendFilesAndFoldersToThePhone()
        {
            using (PhoneProcess phone = new PhoneProcess())
            {
                // The local source files live beside the served folder, not inside it.
                string local = Directory.CreateDirectory(phone.Folder + "-local").FullName;
                try
                {
                    // 150000 bytes whose values run 0 to 255 over and over, so a shifted or
                    // missing byte shows in the comparison.
                    byte[] data = Enumerable.Range(0, 150000).Select(i => (byte)i).ToArray();
                    File.WriteAllBytes(Path.Combine(local, "photo.jpg"), data);
                    Directory.CreateDirectory(Path.Combine(local, "album", "inner"));
                    File.WriteAllText(Path.Combine(local, "album", "note.txt"), "note");
                    File.WriteAllText(Path.Combine(local, "album", "inner", "deep.txt"), "deep");
                    CoffeeDevice device = await phone.Open(true);
                    await List(device.NavigateCategoriesAsync);
                    Sink sink = new Sink();

                    // One file and one folder are sent into the inbox; the folder is marked
                    // IsFolder so its whole tree goes with it.
                    Assert.True(await device.SendFilesAsync(device.InBox, new[] { new PhysicalFile { Path = Path.Combine(local, "photo.jpg") }, new PhysicalFile { Path = Path.Combine(local, "album"), IsFolder = true } }, sink, CancellationToken.None));

                    Assert.Equal(data, File.ReadAllBytes(Path.Combine(phone.Folder, "photo.jpg")));
                    Assert.Equal("deep", File.ReadAllText(Path.Combine(phone.Folder, "album", "inner", "deep.txt")));
                    Assert.Equal("note", File.ReadAllText(Path.Combine(phone.Folder, "album", "note.txt")));
                    // The first progress report with a nonzero Count must give the photo's full
                    // 150000 bytes.
                    Assert.Equal((ulong)data.Length, sink.Progress.First(p => p.Count > 0).Count);
                    // A full refresh of the inbox shows exactly the two sent entries.
                    Assert.Equal(new[] { "album", "photo.jpg" }, (await Browse(device, device.InBox, CoffeeDevice.NavigatePolicy.FULL_REFRESH)).Select(f => f.BasicProperties.Name));
                }
                finally
                {
                    Directory.Delete(local, true);
                }
            }
        }

        [Fact]
        public async Task DeleteFilesAndFolders()
        {
            using (PhoneProcess phone = new PhoneProcess())
            {
                // Three top-level entries: one.txt, two.txt and dir.
                phone.Put("one.txt", 1);
                phone.Put("two.txt", 2);
                phone.Put("dir/three.txt", 3);
                CoffeeDevice device = await phone.Open(false);
                CoffeeFile one = await Find(device, "one.txt");
                List<CoffeeFile> inbox = await Browse(device, device.InBox);

                // one.txt is deleted on its own, and the other two entries, dir included, as a
                // batch.
                Assert.True(await device.DeleteFileAsync(one, CancellationToken.None));
                Assert.True(await device.DeleteFilesAsync(inbox.Where(f => f.BasicProperties.Name != "one.txt").ToList(), CancellationToken.None));

                // The served folder, dir and its file included, must be empty, and the device's
                // inbox model must have dropped all its children.
                Assert.Empty(Directory.GetFileSystemEntries(phone.Folder));
                Assert.Empty(device.InBox.Children);
                // Deleting what is already gone must return false for both the single and the
                // batch call.
                Assert.False(await device.DeleteFileAsync(one, CancellationToken.None));
                Assert.False(await device.DeleteFilesAsync(new List<CoffeeFile> { one }, CancellationToken.None));
            }
        }

        [Fact]
        public async Task AFileThePhoneGetsIsAnnounced()
        {
            using (PhoneProcess phone = new PhoneProcess())
            {
                CoffeeDevice device = await phone.Open(true);
                Sink sink = new Sink();
                // Registering before the listing lets the sink hear about files added after it.
                device.Register(sink);
                await List(device.NavigateCategoriesAsync);
                await Browse(device, device.InBox);

                // A file created on the phone after the inbox was listed.
                phone.Put("new.txt", 7);

                Assert.True(sink.Added.Task.Wait(5000));
                Assert.Equal("new.txt", sink.Added.Task.Result.BasicProperties.Name);
                // The announced file must also be among the inbox's children.
                Assert.Contains(sink.Added.Task.Result, device.InBox.Children);
            }
        }

        [Fact]
        public async Task WrongPortFailsAndTheNextPortIsTried()
        {
            using (PhoneProcess phone = new PhoneProcess())
            {
                // Opening and stopping a listener yields a loopback port with nothing listening on
                // it.
                System.Net.Sockets.TcpListener closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                closed.Start();
                int port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
                closed.Stop();
                phone.ShareOn(false);

                // The first open is given only the dead port; the second lists the dead port
                // before the share's own port from phone.Info, so the open has to move on to the
                // second entry.
                await phone.Open(false, new List<int> { port }, false);
                await phone.Open(false, new List<int> { port, int.Parse(phone.Info.mPort) });
            }
        }

        [Fact]
        public async Task APeerThatNeverAnswersFailsTheOpenAfterTheDoneTimeout()
        {
            using (PhoneProcess phone = new PhoneProcess())
            {
                System.Net.Sockets.TcpListener silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                // Once started, the listener takes TCP connections in the system's backlog, but
                // nothing accepts them, so no reply ever comes.
                silent.Start();
                phone.ShareOn(false);

                Task open = phone.Open(false, new List<int> { ((System.Net.IPEndPoint)silent.LocalEndpoint).Port }, false);
                // The open must end on its own within 60 seconds; WhenAny returning the open task
                // shows it finished before the delay.
                Assert.Same(open, await Task.WhenAny(open, Task.Delay(60000)));
                await open;
                // The listener is stopped only after the open has ended, so the peer stays silent
                // rather than refusing.
                silent.Stop();
            }
        }

        [Fact]
        public async Task PhoneGoneMidTransferFailsTheSaveAndTellsTheConnectionIsLost()
        {
            using (PhoneProcess phone = new PhoneProcess())
            {
                // 32 << 20 = 33554432 bytes, 32 MiB.
                phone.Put("huge.bin", 32 << 20);
                CoffeeDevice device = await phone.Open(false);
                CoffeeFile huge = await Find(device, "huge.bin");
                TaskCompletionSource<ConnectionState> lost = new TaskCompletionSource<ConnectionState>();
                // Records the state from the first connection-change event.
                device.Register((s, e) => lost.TrySetResult(e.State));
                int once = 0;
                // Interlocked.Exchange lets only the first chunk kill the phone, even if chunks
                // are reported on several threads.
                Sink sink = new Sink { OnChunk = p => { if (Interlocked.Exchange(ref once, 1) == 0) phone.Kill(); } };

                // The save is given no local path and must return false once the phone process is
                // gone.
                Assert.False(await device.SaveFileAsync(huge, null, sink, CancellationToken.None));
                Assert.True(lost.Task.Wait(5000));
                Assert.Equal(ConnectionState.Disconnected, lost.Task.Result);
            }
        }

        [Fact]
        public async Task CancelledSaveDeletesThePartAndTheSessionGoesOn()
        {
            using (PhoneProcess phone = new PhoneProcess())
            {
                // 8 << 20 = 8388608 bytes, 8 MiB, to be cancelled at its first chunk.
                phone.Put("huge.bin", 8 << 20);
                phone.Put("small.txt", 9);
                CoffeeDevice device = await phone.Open(true);
                CoffeeFile huge = await Find(device, "huge.bin");
                // The partial file goes beside the served folder, outside what the phone lists.
                string local = Path.Combine(phone.Folder, "..", Path.GetFileName(phone.Folder) + ".part");
                CancellationTokenSource cts = new CancellationTokenSource();
                int once = 0;
                // On the first chunk the device's transaction is cancelled and waited for, and
                // only then is the token cancelled.
                Sink sink = new Sink { OnChunk = p => { if (Interlocked.Exchange(ref once, 1) == 0) { device.CancelTransactionAsync().Wait(); cts.Cancel(); } } };

                Assert.False(await device.SaveFileAsync(huge, local, sink, cts.Token));
                // Some progress report must be flagged as cancelled, and the partial file must be
                // gone.
                Assert.True(sink.Progress.Any(p => p.Cancled));
                Assert.False(File.Exists(local));
                // The cancelled operation must have finished before the next request.
                Assert.True(device.WaitCurrentOperationDone());
                CoffeeFile small = device.InBox.Children.Single(f => f.BasicProperties.Name == "small.txt");
                // The same session then saves small.txt, 9 bytes, to the same path with no sink.
                Assert.True(await device.SaveFileAsync(small, local, null, CancellationToken.None));
                Assert.Equal(9, new FileInfo(local).Length);
                File.Delete(local);
            }
        }

        [Fact]
        public async Task NamesThatWouldLeaveTheTargetFolderAreNotSaved()
        {
            using (PhoneProcess phone = new PhoneProcess())
            {
                phone.Put("evil.txt", 4);
                phone.Put("dir/inner.txt", 4);
                CoffeeDevice device = await phone.Open(false);
                CoffeeFile evil = await Find(device, "evil.txt");
                CoffeeFile dir = device.InBox.Children.Single(f => f.BasicProperties.Name == "dir");
                // The target is inside the served folder, so a name climbing one level up would
                // land in the phone's folder, which is where the checks below look.
                string target = Directory.CreateDirectory(Path.Combine(phone.Folder, "target")).FullName;
                // The names change only in the device's model; the files on the phone keep their
                // own names.
                evil.BasicProperties.Name = "../escaped.txt";
                dir.BasicProperties.Name = "..";

                // The save must fail for both entries.
                Assert.False(await device.SaveFilesAsync(new List<CoffeeFile> { evil, dir }, target, new Sink(), CancellationToken.None));

                // Nothing may be written to the target, and neither escaped name may reach the
                // folder above it.
                Assert.Empty(Directory.GetFileSystemEntries(target));
                Assert.False(File.Exists(Path.Combine(phone.Folder, "escaped.txt")));
                Assert.False(File.Exists(Path.Combine(phone.Folder, "inner.txt")));
            }
        }
    }
}
