/*
 * Checks for and downloads a newer build of the application. CheckUpdate, on a pool task and under
 * a lock, computes the running version once, fetches an XML version document from a configured or
 * built-in address chosen by UI culture, parses it once into a cached UpgradeInfo, and passes
 * that, or null, to the caller. Download then fetches the file named in the cached info into a
 * per-user folder, reusing a file already there for that version, and reports the result to the
 * callback it is given and to the one set by Register. Download expects CheckUpdate to have cached
 * info first; with none it logs an exception and reports nothing.
 */
using System;
using System.Text;
using System.Xml;
using System.Net;
using System.IO;
using Util;
using System.Threading.Tasks;
using Util.Configuration;

namespace ContralChannelLibrary
{
    class UpgradeManager
    {
        /// <summary>
        /// Built-in Chinese-site address, passed as the fallback value when the app setting for the
        /// Chinese version document is read.
        /// </summary>
        public const string UPGRADE_URL = "http://download.example/download/downloadCenter?downloadId=78663&version=314374&siteCode=cn";
        /// <summary>
        /// Built-in worldwide address, passed as the fallback value for the English version
        /// document setting.
        /// </summary>
        public const string UPGRADE_URL_EN = "http://download.example/download/downloadCenter?downloadId=78664&version=314378&siteCode=worldwide";
        /// <summary>
        /// Element names matched by ParseXml under the VERSION root; the URL element is cut out by
        /// ReplaceUrl before parsing.
        /// </summary>
        public const string VER_CODE = "VERCODE";
        public const string LOCAL_VER_CODE = "LOCAL_VERCODE";
        public const string VER_NAME = "VERNAME";
        public const string URL = "URL";
        public const string DESC = "DESC";

        /// <summary>
        /// Set by Register and invoked after the per-call callback when a download attempt
        /// finishes.
        /// </summary>
        OnNewVersionDownloadCompleteDelegate OnDownloadCompleted;
        UpgradeInfo mUpgradeInfo;
        
        /// <summary>
        /// Guards Download so only one download runs at a time.
        /// </summary>
        bool bDownloading;
        private bool Downloading
        {
            get
            {
                lock (this)
                {
                    return bDownloading;
                }
            }
            set
            {
                lock (this)
                {
                    bDownloading = value;
                }
            }
        }

        /// <summary>
        /// Encoded as major*10000 + minor*100 + build, and overwritten by a non-zero local version
        /// code from the fetched document.
        /// </summary>
        public int VersionCode
        {
            get;
            private set;
        }
        public string VersionName
        {
            get;
            private set;
        }

        public void Register(OnNewVersionDownloadCompleteDelegate d)
        {
            OnDownloadCompleted = d;
        }

        public UpgradeManager()
        {
        }

        /// <summary>
        /// For example, version 15.7.0 gives code 150700 and name "15.7.0".
        /// </summary>
        private void GetCurrentVersion(Version ver)
        {
            try
            {
                VersionCode = ver.Major * 10000 + ver.Minor * 100 + ver.Build;
                VersionName = String.Format("{0}.{1}.{2}", ver.Major, ver.Minor, ver.Build);

                Log.Instance().Info("UpgradeManager:GetCurrentVersion", "version: " + VersionName);
            }
            catch(Exception e)
            {
                Log.Instance().Error("UpgradeManager:GetCurrentVerson", e.Message);
            }
        }
        //en-US  zh-CN
        private bool IsEnglishVer()
        {
            if (System.Globalization.CultureInfo.CurrentUICulture.Name == "zh-CN")
                return false;
            return true;
        }
        /// <summary>
        /// The network fetch happens inside the lock, so concurrent calls wait and then share the
        /// cached result; a failed fetch leaves the cache null and the next call retries. The
        /// callback gets the same cached instance each time, with OldVersionName taken from the
        /// document's local version name when present, else the running version name.
        /// </summary>
        public Task CheckUpdate(Action<UpgradeInfo> OnFoundNewVersion,Version ver)
        {
            return Task.Run(() =>
            {
                lock (this)
                {
                    if (VersionName == null)
                        GetCurrentVersion(ver);

                    if (mUpgradeInfo == null)
                    {
                        if (IsEnglishVer())
                        {
                            mUpgradeInfo = GetUpgradeInfo(ConfigurationHelper.GetAppSettingValue(ConfigurationHelper.APP_CONFIG_KEY_VERSION_FILE_EN_URI, UPGRADE_URL_EN));
                        }
                        else
                        {
                            mUpgradeInfo = GetUpgradeInfo(ConfigurationHelper.GetAppSettingValue(ConfigurationHelper.APP_CONFIG_KEY_VERSION_FILE_CN_URI, UPGRADE_URL));
                        }
                    }
                }

                try
                {
                    if (mUpgradeInfo != null && OnFoundNewVersion != null)
                    {
                        mUpgradeInfo.English = IsEnglishVer();
                        if (!String.IsNullOrEmpty(mUpgradeInfo.LocalVesionName))
                            mUpgradeInfo.OldVersionName = mUpgradeInfo.LocalVesionName;
                        else
                            mUpgradeInfo.OldVersionName = VersionName;

                        OnFoundNewVersion(mUpgradeInfo);
                    }
                    else if (OnFoundNewVersion != null)
                    {
                        OnFoundNewVersion(null);
                    }
                }
                catch (Exception e)
                {
                    Log.Instance().Error("UpgradeManager:CheckUpdate", e.Message);
                }
            });
        }

        public async Task Download(Action<UpgradeInfo> OnDownloadCompleted, DownloadProgressChangedEventHandler onChanged)
        {
            // Runs on a pool task; the outer await completes only after the download and both
            // callbacks finish.
            await Task.Run(async () =>
           {
               // Checked and set under one lock, and outside the try, so that a second call neither
               // starts the same download nor clears the flag of the running one in the finally.
               lock (this)
               {
                   if (Downloading)
                       return;

                   Downloading = true;
               }
               try
               {
                   // True also when the file for this version already exists, since
                   // DownloadUpgrade returns early then.
                   mUpgradeInfo.DownloadCompleted = await DownloadUpgrade(mUpgradeInfo, onChanged);
                   if (OnDownloadCompleted != null)
                       OnDownloadCompleted(mUpgradeInfo);
                   this.OnDownloadCompleted?.Invoke(mUpgradeInfo);
               }
               catch (Exception e)
               {
                   Log.Instance().Error("UpgradeManager:CheckUpdate", e.Message);
               }
               finally
               {
                   Downloading = false;
               }
           });
        }
        /// <summary>
        /// 根据方案代码获取方案名称，目前方案代码指为7位数，如15.7.0
        /// </summary>
        /// <param name="ver"></param>
        /// <returns></returns>
        private string GetVersionName(int ver)
        {
            int major = ver / 10000;
            ver -= major * 10000;
            int minor = ver / 100;
            ver -= minor * 100;
            int revision = ver;

            return String.Format("{0}.{1}.{2}", major, minor, revision);
        }
        /// <summary>
        /// The root must be VERSION; otherwise SelectSingleNode yields null, the loop throws and
        /// null is returned. Unknown children are ignored, a repeated element keeps its last value,
        /// and a non-numeric version code makes the whole result null.
        /// </summary>
        private UpgradeInfo ParseXml(XmlDocument xml)
        {
            try
            {
                UpgradeInfo info = new UpgradeInfo();
                foreach (XmlNode node in xml.SelectSingleNode("VERSION").ChildNodes)
                {
                    if (node.Name == VER_CODE)
                    {
                        info.Version = int.Parse(node.InnerText);
                        info.VersionName = GetVersionName(info.Version);
                    }
                    else if (node.Name == VER_NAME)
                    {
                        info.Name = node.InnerText;
                    }
                    else if (node.Name == DESC)
                    {
                        info.Description = node.InnerText;
                    }
                    else if (node.Name == URL)
                    {
                        info.DownloadUrl = node.InnerText;
                    }
                    else if (node.Name == LOCAL_VER_CODE)
                    {
                        info.LocalVersion = int.Parse(node.InnerText);
                        info.LocalVesionName = GetVersionName(info.LocalVersion);
                    }
                }
                return info;
            }
            catch (Exception ex)
            {
                Log.Instance().Error("UpgradeManager:ParseXml", ex);
                return null;
            }
        }

        /// <summary>
        /// Cuts the first URL element case-insensitively and returns the rest, so the address text
        /// never passes through the XML parser and characters such as an ampersand need no
        /// escaping. For example "&lt;A&gt;&lt;URL&gt;x&lt;/URL&gt;&lt;/A&gt;" yields url "x" and
        /// "&lt;A&gt;&lt;/A&gt;"; 5 and 6 are the lengths of the opening and closing tags.
        /// </summary>
        private String ReplaceUrl(string content, out string url)
        {
            int openTag = content.IndexOf("<URL>",StringComparison.InvariantCultureIgnoreCase);
            int closeTag = content.IndexOf("</URL>", StringComparison.InvariantCultureIgnoreCase);
            url = "";
            string newcont = content;
            if (openTag >= 0 && closeTag >= 0)
            {
                url = content.Substring(openTag + 5, closeTag - openTag - 5);

                string left = content.Substring(0, openTag);
                string right = content.Substring(closeTag + 6);
                newcont = left + right;
            }
            return newcont;
        }

        /// <summary>
        /// Appends the current tick count so each request address differs; the leading ampersand
        /// expects the address to already carry a query string.
        /// </summary>
        private String RandomParm()
        {
            return "&random=" + DateTime.Now.Ticks.ToString();
        }

        /// <summary>
        /// Reads exactly ContentLength bytes, decodes them as UTF-8, drops anything before the
        /// first '&lt;' (such as a decoded byte-order mark), removes the URL element, then parses.
        /// Besides returning the info, it overwrites VersionCode when the document carries a
        /// non-zero local version. Any failure returns null, and the response is disposed in
        /// finally.
        /// </summary>
        private UpgradeInfo GetUpgradeInfo(String upgradeUrl)
        {
            if (String.IsNullOrEmpty(upgradeUrl))
                return null;

            upgradeUrl = upgradeUrl + RandomParm();

            Log.Instance().Info("UpgradeManager:CheckUpgrade", "url="+upgradeUrl);

            WebResponse myResponse = null;
            try
            {
                HttpWebRequest req = WebRequest.Create(upgradeUrl) as HttpWebRequest;
                req.UserAgent = "ZapyaPC Mozilla/5.0";
                req.Timeout = 30000;

                myResponse = req.GetResponse();
                Stream stream = myResponse.GetResponseStream();
                byte[] respbytes = new byte[myResponse.ContentLength];
                int recv = 0;
                int remain = respbytes.Length;
                int nofdata = 0;
                // Loops because a single Read may return fewer bytes than asked; it stops when the
                // buffer is full or the stream ends.
                while ((recv = stream.Read(respbytes, nofdata, remain)) > 0)
                {
                    remain -= recv;
                    nofdata += recv;
                    if (remain <= 0)
                        break;
                }
                DisposeResource(stream);

                string content = Encoding.UTF8.GetString(respbytes);

                String actualurl = "";
                Log.Instance().Info("UpgradeManager:CheckUpgrade", content);
                XmlDocument xml = new XmlDocument();

                int offset = content.IndexOf('<');
                if (offset < 0)
                    return null;

                if (offset > 0)
                    content = content.Substring(offset);
                content = ReplaceUrl(content, out actualurl);
                xml.LoadXml(content);
                UpgradeInfo info = ParseXml(xml);
                if (info != null)
                {
                    // The address cut out by ReplaceUrl takes precedence over any URL value
                    // ParseXml saw.
                    if (!String.IsNullOrEmpty(actualurl))
                        info.DownloadUrl = actualurl;

                    if (info.LocalVersion != 0)
                        VersionCode = info.LocalVersion;
                }
                return info;
            }
            catch (Exception ex)
            {
                Log.Instance().Error("UpgradeManager:CheckUpgrade", ex);
                return null;
            }
            finally
            {
                DisposeResource(myResponse);
            }
        }

        /// <summary>
        /// Deletes every file directly in the download folder, not subfolders, so only one
        /// downloaded version stays on disk; errors are only logged.
        /// </summary>
        private void ClearDownloadDir(UpgradeInfo info)
        {
            try
            {
                String path = Path.GetDirectoryName(info.LocalPath);
                if (Directory.Exists(path))
                {
                    DirectoryInfo newPath = new DirectoryInfo(path);
                    FileInfo[] files = newPath.GetFiles();
                    foreach (FileInfo file in files)
                    {
                        file.Delete();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Instance().Error("DownloadUpgrade:ClearDownloadDir", e.Message);
            }
        }
        private void DisposeResource(IDisposable res)
        {
            try
            {
                if (res != null)
                    res.Dispose();
            }
            catch (Exception e)
            {
                Log.Instance().Error("DownloadUpgrade:DisposeResource", e.Message);
            }
        }
        /// <summary>
        /// The file path depends only on the remote version code, so an existing file for that
        /// version is treated as a finished download. Clearing the folder before a new download
        /// removes older versions, and clearing it on failure removes a partial file.
        /// </summary>
        private async Task<bool> DownloadUpgrade(UpgradeInfo info, DownloadProgressChangedEventHandler onChanged)
        {
            WebClient wc = null;
            try
            {
                if (info == null || info.DownloadUrl == null)
                    return false;

                // The Create option makes the per-user local application data folder exist before
                // the subfolders are combined onto it.
                string folder = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "MateTrans", "VERSION");
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                info.LocalPath = Path.Combine(folder, "MateTrans" + info.Version.ToString() + ".exe");

                if (!File.Exists(info.LocalPath))
                {
                    ClearDownloadDir(info);
                }
                else//如果已经下载了，则直接返回，不用重复下载 
                    return true;

                wc = new WebClient();
                wc.DownloadProgressChanged += onChanged;

                //不是后台异步下载,后台下载出错了很难抓取到异常
                await wc.DownloadFileTaskAsync(info.DownloadUrl.TrimStart().TrimEnd() + RandomParm(), info.LocalPath);

                return true;
            }
            catch (Exception ex)
            {
                Log.Instance().Error("UpgradeManager:CheckUpgrade", ex);
                ClearDownloadDir(info);
                return false;
            }
            finally
            {
                DisposeResource(wc);
            }
        }
    }
}
