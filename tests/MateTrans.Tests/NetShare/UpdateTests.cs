/*
 * Tests the update check and download of Manager against an HttpListener on the fixed port from
 * the test settings, serving a version XML or 404 and a small fake setup file. The collection
 * keeps these tests from running alongside each other, which a single fixed port requires.
 * UpdateDownloaded points XDG_DATA_HOME at a temp folder so the downloaded file can be checked,
 * then restores it.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using ContralChannelLibrary;
using MateTrans.Tests.ControlChannel;
using Xunit;

namespace MateTrans.Tests.NetShare
{
    /// <summary>
    /// The update check against an update server on 127.0.0.1:47811, where the test's app settings (App.config) point.
    /// </summary>
    [Collection(PhoneCollection.Name)]
    public class UpdateTests
    {
        /// <summary>
        /// VERCODE 20103 must come back as VersionName "2.1.3", as the Theory asserts.
        /// </summary>
        private const string Xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<VERSION><VERCODE>20103</VERCODE><VERNAME>MateTrans</VERNAME>"
            + "<DESC>Faster hotspot</DESC><URL>http://127.0.0.1:47811/MateTrans.exe?v=20103</URL></VERSION>";

        /// <summary>
        /// The exact bytes the download must write to disk.
        /// </summary>
        private static readonly byte[] Setup = Encoding.ASCII.GetBytes("MZ the new version");

        /// <summary>
        /// Serves the version file (404 while it is null) and the setup program, until disposed.
        /// </summary>
        private static HttpListener Serve(string versionXml)
        {
            HttpListener listener = new HttpListener();
            // Must match the update URL in the test settings. A second listener on this prefix at
            // the same time would fail to start.
            listener.Prefixes.Add("http://127.0.0.1:47811/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c = await listener.GetContextAsync();
                    // /MateTrans.exe always returns Setup. Any other path returns the version XML,
                    // or 404 when it is null.
                    byte[] body = c.Request.Url.AbsolutePath == "/MateTrans.exe" ? Setup : versionXml == null ? null : Encoding.UTF8.GetBytes(versionXml);
                    c.Response.StatusCode = body == null ? 404 : 200;
                    c.Response.ContentLength64 = body?.Length ?? 0;
                    c.Response.OutputStream.Write(body ?? new byte[0], 0, body?.Length ?? 0);
                    c.Response.Close();
                }
            });
            return listener;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task UpdateFoundOrNot(bool published)
        {
            using (HttpListener server = Serve(published ? Xml : null))
            {
                Manager manager = new Manager();
                UpgradeInfo found = null;
                // Version(2,0,5,0) becomes OldVersionName "2.0.5". Assert.Null passes whether the
                // callback never ran or ran with null.
                await manager.CheckUpdate(info => found = info, new Version(2, 0, 5, 0));

                if (!published)
                {
                    Assert.Null(found);
                    return;
                }
                Assert.Equal(new object[] { 20103, "2.1.3", "MateTrans", "Faster hotspot", "http://127.0.0.1:47811/MateTrans.exe?v=20103", "2.0.5" },
                    new object[] { found.Version, found.VersionName, found.Name, found.Description, found.DownloadUrl, found.OldVersionName });
                // The found code 20103 must exceed the manager's own code, which is what makes it
                // an update.
                Assert.True(found.Version > manager.VersiongCode);
            }
        }

        [Fact]
        public async Task UpdateDownloaded()
        {
            string data = Directory.CreateTempSubdirectory("matetrans-data").FullName;
            string before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // Redirected so the download lands under the temp folder; the finally block restores
            // the old value, even null, and deletes the folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                using (HttpListener server = Serve(Xml))
                {
                    Manager manager = new Manager();
                    UpgradeInfo downloaded = null, handled = null;
                    manager.SetNewVerDownloadedHandler(info => handled = info);
                    // The check runs first and finds the 20103 entry; the download is only started
                    // after it.
                    await manager.CheckUpdate(info => { }, new Version(2, 0, 0, 5));
                    await manager.DownloadNewVer(info => downloaded = info, null);

                    // The handler registered beforehand must receive the same object as the
                    // DownloadNewVer callback.
                    Assert.Same(downloaded, handled);
                    Assert.True(downloaded.DownloadCompleted);
                    // The file name adds VERCODE to the app name, under MateTrans/VERSION in the
                    // data folder.
                    Assert.Equal(Path.Combine(data, "MateTrans", "VERSION", "MateTrans20103.exe"), downloaded.LocalPath);
                    Assert.Equal(Setup, File.ReadAllBytes(downloaded.LocalPath));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
                Directory.Delete(data, true);
            }
        }
    }
}
