/*
 * Holds one parsed update description: remote and local version codes with dotted names, text,
 * download address, local file path, completion flag and language.
 */
using System;

namespace ContralChannelLibrary
{
    public class UpgradeInfo
    {
        public int Version;
        public int LocalVersion;
        public string Name;
        public string Description;
        public string DownloadUrl;
        public string LocalPath;
        public bool DownloadCompleted;
        public string OldVersionName;
        public bool English;

        public string VersionName;      //新版本
        public string LocalVesionName;  //本地版本，如果是高投版本，要同时显示被替换的版本和高投版本，看起来更好
    }
}
