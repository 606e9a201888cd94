/*
 * Reads and writes application settings in an INI file under the user's local application data
 * folder, using the Windows profile-string API. One lazily built instance works out the file path
 * in Init and makes sure the folder and file exist. Every getter and setter then passes a section,
 * a key and that path to the native calls. Getters fall back to a given default when a key is
 * missing, and setters format numbers with the invariant culture so GetDouble can parse them back.
 * The named accessors use the Info section. The language accessors index into LanguageDesc, whose
 * order matches em_LanguageSetting, and LanguageSelection swaps in the matching WPF resource
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;

using System.Runtime.InteropServices;
using System.Security;
using System.Diagnostics;

using System.Windows;

using CoffeeShare.Common;
using BelsaNex.Storage;


namespace SylaNia.DataLayer
{
    class ConfigManager
    {
        /// <summary>
        /// GetFlowControlData indexes this array with the stored FlowControl value: 0 gives 20.0, 1
        /// gives 50.0 and 4 gives -1. Its five entries line up with the five members of em_netflow.
        /// </summary>
        public double[] netflowdb = new double[] { 20.0, 50.0, 100.0, 500.0, -1 };
        /// <summary>
        /// Buffer size in characters passed to every read below. Data longer than this is cut off by
        /// the API, not reported as an error.
        /// </summary>
        public const int MaxSectionSize = 32767;

        /// <summary>
        /// net share language descrip
        /// </summary>
        public static string[] LanguageDesc = new string[]
        { 
                "en-us","en-gb","ar-sa","az-Latn-AZ",
                "bg-BG","bo-CN","bs-Latn-BA","ca-ES",
                "cs-CZ","da-DK","de-DE","el-GR",
                "es-ES","es-US","et-EE","eu-ES",
                "fa-IR","fi-FI","fr-FR","fr-CA",
                "gl-ES","hi-IN","hr-HR","hu-HU",
                "id-ID","it-IT","he-IL","ja-JP",
                "ka-GE","km-KH","ko-KR","lt-LT",
                "lv-LV","mk-MK","ms-MY","my-MM",
                "nb-NO","nl-NL","pl-PL","pt-BR",
                "pt-PT","ro-RO","ru-RU","si-LK",
                "sk-SK","sl-SI","sr-Latn-RS","sv-SE",
                "th-TH","tr-TR","uk-UA","ur-PK",
                "uz-Latn-UZ","vi-VN","zh-HK","zh-TW","zh-CN"
        };
        /// <summary>
        /// need reversal
        /// </summary>
        private static string[] m_reserval_desc = new string[]
        {
            "ar-sa","ar-sa"
        };

        /// <summary>
        // * circle button key 
        /// </summary>
        public static string m_cbtnflag = "circlebuttonflag";

        /// <summary>
        /// Returns the path Init assigned, which every read and write below passes to the API as
        /// the file name.
        /// </summary>
        public string Path
        {
            get
            {
                return m_path;
            }
        }
        // path to config file
        string m_path;
        // kernel dll support
        [SuppressUnmanagedCodeSecurity]
        private static class NativeMethods
        {
            /// <summary>
            /// CharSet.Auto binds to the wide-character entry points on Windows NT-based systems,
            /// which is why the raw buffers below are sized as MaxSectionSize times
            /// Marshal.SystemDefaultCharSize.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Auto, BestFitMapping = false, ThrowOnUnmappableChar = true)]
            public static extern Int32 GetPrivateProfileSectionNames(IntPtr lpszReturnBuffer, UInt32 nSize, String lpFileName);

            /// <summary>
            /// GetString uses this StringBuilder overload, which suits a single value with no
            /// embedded nulls.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Auto, BestFitMapping = false, ThrowOnUnmappableChar = true)]
            public static extern UInt32 GetPrivateProfileString(String lpAppName, String lpKeyName, String lpDefault, StringBuilder lpReturnedString, Int32 nSize, String lpFileName);

            [DllImport("kernel32.dll", CharSet = CharSet.Auto, BestFitMapping = false, ThrowOnUnmappableChar = true)]
            public static extern UInt32 GetPrivateProfileString(String lpAppName, String lpKeyName, String lpDefault, [In, Out] Char[] lpReturnedString, Int32 nSize, String lpFileName);

            /// <summary>
            /// GetKeyNames uses this IntPtr overload because a null key makes the API return many
            /// names separated by nulls, which a StringBuilder would cut at the first null.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Auto, BestFitMapping = false, ThrowOnUnmappableChar = true)]
            public static extern Int32 GetPrivateProfileString(String lpAppName, String lpKeyName, String lpDefault, IntPtr lpReturnedString, UInt32 nSize, String lpFileName);

            [DllImport("kernel32.dll", CharSet = CharSet.Auto, BestFitMapping = false, ThrowOnUnmappableChar = true)]
            public static extern Int32 GetPrivateProfileInt(String lpAppName, String lpKeyName, Int32 lpDefault, String lpFileName);

            [DllImport("kernel32.dll", CharSet = CharSet.Auto, BestFitMapping = false, ThrowOnUnmappableChar = true)]
            public static extern Int32 GetPrivateProfileSection(String lpAppName, IntPtr lpReturnedString, UInt32 nSize, String lpFileName);

            /// <summary>
            /// A null key deletes the whole section and a null value deletes the key; DeleteSection
            /// and DeleteKey rely on this.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Auto, BestFitMapping = false, ThrowOnUnmappableChar = true, SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);
        }

        /// <summary>
        /// get string item from section.
        /// </summary>
        /// <param name="sectionName"></param>
        /// <param name="keyName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public string GetString(string sectionName, string keyName, string defaultValue)
        {
            // Nulls are turned away before the call, because a null section or key makes the API
            // list names instead of reading one value.
            if (sectionName == null)
            {
                return defaultValue;
            }
            if (keyName == null)
            {
                return defaultValue;
            }

            // The capacity matches the nSize passed below, so the API never writes past the
            // builder.
            StringBuilder value = new StringBuilder(MaxSectionSize);

            uint ret = NativeMethods.GetPrivateProfileString(sectionName, keyName, defaultValue, value, MaxSectionSize, m_path);
            // The result is the number of characters copied. For a missing key the API copies
            // defaultValue itself, so a missing key with an empty default, or a key whose value is
            // empty, gives 0 here and the default is returned.
            if (ret <= 0)
            {
                return defaultValue;
            }

            return value.ToString();
        }

        /// <summary>
        /// get Int16 value
        /// </summary>
        /// <param name="sectionName"></param>
        /// <param name="keyName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public Int32 GetInt16(string sectionName, string keyName, Int16 defaultValue)
        {
            // Convert.ToInt16 throws OverflowException for a stored value outside -32768..32767,
            // such as 40000. The checked value is then widened back to the declared Int32 return
            // type.
            return Convert.ToInt16(GetInt32(sectionName, keyName, defaultValue));
        }

        /// <summary>
        /// get int value
        /// </summary>
        /// <param name="sectionName"></param>
        /// <param name="keyName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public int GetInt32(string sectionName, string keyName, Int32 defaultValue)
        {
            // Null checks mirror GetString. Past them, the API returns defaultValue when the key
            // is absent.
            if (sectionName == null)
            {
                return defaultValue;
            }
            if (keyName == null)
            {
                return defaultValue;
            }

            return NativeMethods.GetPrivateProfileInt(sectionName, keyName, defaultValue, m_path);
        }

        public double GetDouble(string sectionName, string keyName, double defaultValue)
        {
            // An empty default makes a missing key and an empty value both come back as "", which
            // the next check maps to defaultValue.
            string str = this.GetString(sectionName, keyName, "");
            if (str == null || str.Length == 0)
            {
                return defaultValue;
            }
            // The invariant culture reads "1.5" as 1.5 on any system locale, matching how
            // WriteValue(double) wrote it. Text that is not a number throws FormatException to the
            // caller.
            return Convert.ToDouble(str, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// read specified section values. and return all values
        /// </summary>
        /// <param name="sectionName"></param>
        /// <returns></returns>
        public List<KeyValuePair<string, string>> GetSectionValuesAsList(string sectionName)
        {
            // A null section returns an empty list without touching the file.
            if (sectionName == null)
            {
                return new List<KeyValuePair<string, string>>();
            }
            // This is unmanaged memory so the API can write raw nulls into it: 32767 chars × 2
            // bytes = 65534 bytes under Unicode.
            IntPtr returnBuffer = Marshal.AllocCoTaskMem(MaxSectionSize * Marshal.SystemDefaultCharSize);

            string[] keyValues;
            try
            {
                // The buffer fills with key=value entries, each ended by a null, followed by one
                // final null. retVal counts the characters before that final null.
                int retVal = NativeMethods.GetPrivateProfileSection(sectionName, returnBuffer, MaxSectionSize, m_path);
                keyValues = ConvertNullSeperatedStringToStringArray(returnBuffer, retVal);
            }
            finally
            {
                // The buffer is freed in finally even if the conversion throws. keyValues already
                // holds managed strings, so it stays valid after the free.
                Marshal.FreeCoTaskMem(returnBuffer);
            }

            List<KeyValuePair<string, string>> configKeyValuePair = new List<KeyValuePair<string, string>>(keyValues.Length);

            for (int i = 0; i < keyValues.Length; i++)
            {
                // Each entry is split at its first '=': "a=b=c" gives key "a" and value "b=c".
                int splitPoint = keyValues[i].IndexOf('=');

                string key = keyValues[i].Substring(0, splitPoint);
                string value = keyValues[i].Substring(splitPoint + 1, keyValues[i].Length - splitPoint - 1);

                configKeyValuePair.Add(new KeyValuePair<string, string>(key, value));
            }

            return configKeyValuePair;
        }

        /// <summary>
        /// values of a section
        /// </summary>
        /// <param name="sectionName"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetSectionValues(string sectionName)
        {
            List<KeyValuePair<string, string>> values = GetSectionValuesAsList(sectionName);
            Dictionary<string, string> dict = new Dictionary<string, string>(values.Count);
            // If a key appears twice in the section, the first occurrence wins: "a=1" then "a=2"
            // gives a → "1". The default comparer is case-sensitive, so "A" and "a" are kept as
            // separate keys.
            foreach (KeyValuePair<string, string> pair in values)
            {
                if (!dict.ContainsKey(pair.Key))
                {
                    dict.Add(pair.Key, pair.Value);
                }
            }
            return dict;
        }

        public string[] GetKeyNames(string sectionName)
        {
            if (sectionName == null)
            {
                return new string[0];
            }
            IntPtr buffer = Marshal.AllocCoTaskMem(MaxSectionSize * Marshal.SystemDefaultCharSize);
            int retVal;
            string[] keyValues;
            try
            {
                // A null key and null default ask the API for the names of every key in the
                // section, separated by nulls; an empty or absent section gives 0.
                retVal = NativeMethods.GetPrivateProfileString(sectionName, null, null, buffer, MaxSectionSize, m_path);
                keyValues = ConvertNullSeperatedStringToStringArray(buffer, retVal);
            }
            finally
            {
                Marshal.FreeCoTaskMem(buffer);
            }
            return keyValues;
        }

        public string[] GetSectionNames()
        {
            IntPtr returnBuffer = Marshal.AllocCoTaskMem(MaxSectionSize * Marshal.SystemDefaultCharSize);
            int retVal;
            string[] sectionNames;
            try
            {
                // The buffer is filled with every section name in the file, separated by nulls.
                retVal = NativeMethods.GetPrivateProfileSectionNames(returnBuffer, MaxSectionSize, m_path);
                sectionNames = ConvertNullSeperatedStringToStringArray(returnBuffer, retVal);
            }
            finally
            {
                Marshal.FreeCoTaskMem(returnBuffer);
            }
            return sectionNames;
        }

        static string[] ConvertNullSeperatedStringToStringArray(IntPtr ptr, int valLength)
        {
            string[] ss;
            // A zero length is handled separately because Split on an empty string would return
            // one empty element instead of none.
            if (valLength == 0)
            {
                ss = new string[0];
            }
            else
            {
                // Dropping the last character removes the final entry's terminator. For example, a
                // buffer of "a\0b\0\0" gives a count of 4; reading 3 chars yields "a\0b", which
                // splits into "a" and "b".
                string foo = Marshal.PtrToStringAuto(ptr, valLength - 1);
                ss = foo.Split('\0');
            }
            return ss;
        }

        void WriteValueInternal(string sectionName, string keyName, string value)
        {
            // The API's success flag is not checked, so a failed write returns silently.
            NativeMethods.WritePrivateProfileString(sectionName, keyName, value, m_path);
        }
        ///////////////////////////////////////////////////////////////
        // Write method
        ///////////////////////////////////////////////////////////////

        public void WriteValue(string sectionName, string keyName, string value)
        {
            // Null arguments return early, so this path can never delete anything; deleting
            // happens only through DeleteKey and DeleteSection.
            if (sectionName == null)
            {
                return;
            }
            if (keyName == null)
            {
                return;
            }
            if (value == null)
            {
                return;
            }

            WriteValueInternal(sectionName, keyName, value);
        }
        public void WriteValue(string sectionName, string keyName, Int16 value)
        {
            // The value is widened to Int32, so it is stored as the same decimal text an Int32
            // would produce.
            WriteValue(sectionName, keyName, (Int32)value);
        }
        public void WriteValue(string sectionName, string keyName, Int32 value)
        {
            // Invariant formatting writes -5 as "-5" whatever the system locale.
            WriteValue(sectionName, keyName, value.ToString(CultureInfo.InvariantCulture));
        }
        public void WriteValue(string sectionName, string keyName, float value)
        {
            // Invariant formatting writes 0.5 as "0.5", never "0,5", so GetDouble can read it
            // back.
            WriteValue(sectionName, keyName, value.ToString(CultureInfo.InvariantCulture));
        }
        public void WriteValue(string sectionName, string keyName, double value)
        {
            WriteValue(sectionName, keyName, value.ToString(CultureInfo.InvariantCulture));
        }

        public void DeleteKey(string sectionName, string keyName)
        {
            if (sectionName == null)
            {
                return;
            }
            if (keyName == null)
            {
                return;
            }

            // A null value tells the API to remove this key only.
            WriteValueInternal(sectionName, keyName, null);
        }

        public void DeleteSection(string sectionName)
        {
            if (sectionName == null)
            {
                return;
            }

            // A null key tells the API to remove the section header and all of its keys.
            WriteValueInternal(sectionName, null, null);
        }

        /// <summary>
        /// The constructor is private, so instances come only from CreateInstance, directly or
        /// through Instance.
        /// </summary>
        private ConfigManager()
        {
            Init();
        }

        void Init()
        {
            try
            {
                //CreateFolder
                String fpath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).TrimEnd('\\') + "\\MateTrans";
                // TrimEnd guards against a doubled separator if the folder path ends in a
                // backslash.
                // GetUpgradeFilePath builds its path from the same folder, so both files sit side
                // by side. It is set before the folder is made, so that a failure there leaves no
                // null file name, which the API would take as the system's win.ini.
                m_path = fpath + "\\config.ini";
                // The folder is created before the file so file creation has a place to go.
                // CreateDirectory also creates any missing parent folders.
                if (!System.IO.Directory.Exists(fpath))
                {
                    System.IO.Directory.CreateDirectory(fpath);
                }

                //Createfile
                FileTool.CreateFile(m_path);
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so construction still completes, and
                // later reads and writes use m_path regardless.
                Logger.Instance.Error("CacheManager:Init", ex.Message);
            }
        }

        private static ConfigManager instance;
        public static ConfigManager Instance
        {
            get
            {
                // The instance is built on first access, with no lock around the check.
                if (instance == null)
                {
                    CreateInstance();
                }
                return instance;
            }
        }
        public static void CreateInstance()
        {
            // Calling this again replaces the current instance and reruns Init.
            instance = new ConfigManager();
        }

        #region Flow control

        public int GetFlowControl()   
        {
            // Defaults to 1 when the key is missing, which GetFlowControlData turns into 50.0.
            return this.GetInt32("Info", "FlowControl", 1);
        }
        public void SetFlowControl(int ivalue)
        {
            this.WriteValue("Info", "FlowControl", ivalue);
        }

       
        public double GetFlowControlData()
        {
            // The stored value is used directly as an index, so it must be 0..4. For example,
            // FlowControl=3 gives 500.0.
            return netflowdb[GetFlowControl()];
        }
        #endregion

        #region Debug FLAG
        /// <summary>
        /// get debug flag
        /// </summary>
        /// <returns></returns>
        public int GetDebugFlag()   
        {
            return this.GetInt32("Info", "DebugFlag", 0);
        }

        /// <summary>
        /// Set debug flag
        /// </summary>
        /// <param name="iflag"></param>
        public void SetDebugFlag(int ivalue)    
        {
            this.WriteValue("Info", "DebugFlag", ivalue);
        }
        #endregion

        #region DebugLAN FLAG
        /// <summary>
        /// get string
        /// </summary>
        /// <returns></returns>
        public string GetDebugLangFlag()
        {
            // The default is a language code string, unlike GetLanguageFlag, which stores an
            // index.
            return this.GetString("Info", "DebugLangFlag", "zh-CN");
        }
        /// <summary>
        /// set string
        /// </summary>
        /// <param name="ivalue"></param>
        public void SetDebugLangFlag(string ivalue)
        {
            this.WriteValue("Info", "DebugLangFlag", ivalue);
        }
        /// <summary>
        /// get string
        /// </summary>
        /// <returns></returns>
        public string GetExportFilesPath()
        {
            return this.GetString("Info", "ExportFilesPath", "");
        }
        /// <summary>
        /// set string
        /// </summary>
        /// <param name="ivalue"></param>
        public void SetExportFilesPath(string exportFilesPath )
        {
            this.WriteValue("Info", "ExportFilesPath", exportFilesPath );
        }
        #endregion

        #region FlowTeset FLAG
        /// <summary>
        /// Get flowtestFlag
        /// </summary>
        /// <returns></returns>
        public int GetFlowTestFlag()    
        {
            return this.GetInt32("Info", "FlowTestFlag", 0);
        }
        /// <summary>
        /// Set flow test flag
        /// </summary>
        /// <param name="ivalue"></param>
        public void SetFlowTestFlag(int ivalue) 
        {
            this.WriteValue("Info", "FlowTestFlag", ivalue);
        }
        #endregion

        #region Language Selection
            /// <summary>
            /// Language selection
        /// </summary>
        /// <param name="iflag"></param>
        public  void LanguageSelection(int iflag)  
        {
            // Application.Current must be set, so this works only inside a running WPF
            // application.
            System.Collections.ObjectModel.Collection<ResourceDictionary> resourcess = System.Windows.Application.Current.Resources.MergedDictionaries;

            //list of the language dictionary list
            List<int> count = new List<int>();
            count.Clear();

            int i = 0;
            foreach(ResourceDictionary rd in resourcess)
            {
                // Dictionaries defined inline have no Source, and ?. skips them.
                string r = rd.Source?.OriginalString;
                if (r != null && r.Contains("Languages/"))
                {
                    count.Add(i);
                }
                i++;
            }

            // Removed from the last index back, so earlier removals do not shift the later ones.
            for (int k = count.Count - 1; k >= 0; k--)
            {
                resourcess.RemoveAt(count[k]);
            }

            ResourceDictionary dictionary = new ResourceDictionary();
            // iflag must be 0..56 to index LanguageDesc; other values throw
            // IndexOutOfRangeException here, before the try. For example, 2 gives
            // "../Languages/ar-sa.xaml".
            string surl = string.Format("../Languages/{0}.xaml", LanguageDesc[iflag]);
            try
            {
                // Setting Source loads the file, so a missing language throws here.
                dictionary.Source = new Uri(surl, UriKind.Relative);
                // The new dictionary takes position 0 among the merged dictionaries.
                resourcess.Insert(0, dictionary);
            }
            catch
            {
                // If the chosen language fails to load, the English dictionary is loaded
                // instead. A failure here is not caught.
                dictionary.Source = new Uri("../Languages/en-us.xaml", UriKind.Relative);
                resourcess.Insert(0, dictionary);
            }      
        }
        public int  GetLanguageFlag()
        {
            // The default en_us is 0, which maps to "en-us" in LanguageDesc.
            return this.GetInt32("Info", "Language", (Int32)ConfigManager.em_LanguageSetting.en_us);
        }
        /// <summary>
        /// This holds the value in memory only and is null until SetLanguageFlag runs;
        /// GetLanguageFlag reads the file, not this property.
        /// </summary>
        public em_LanguageSetting? CurrentLanguageSetting { get; set; }
        public void SetLanguageFlag(int iflag)
        {
            //存储到内存中
            try
            {
                // Enum.ToObject accepts any int, including values with no named member.
                this.CurrentLanguageSetting = (em_LanguageSetting)Enum.ToObject(typeof(em_LanguageSetting), iflag);
            }
            catch
            {
                CoffeeShare.Common.Logger.Instance.Error("ConfigManager.SetLanguageFlag", string.Format("Convert int {0} to em_LanguageSetting error.", iflag));
            }

            // The file is written whatever the outcome of the conversion above.
            this.WriteValue("Info", "Language", iflag);
        }
        #endregion

        #region REVERSER
        public Boolean  GetReversalFlag()
        {
            // The stored index goes through LanguageDesc to a code: Language=2 gives "ar-sa" and
            // true, while the default 0 gives "en-us" and false.
            string slandesc = LanguageDesc[ConfigManager.Instance.GetLanguageFlag()];
         
            // The match is an exact, case-sensitive string comparison against m_reserval_desc.
            if (m_reserval_desc.Contains(slandesc)) return true;
            return false;
        }

        public void SetReversalFlag(int ivalue)
        {
        }
        #endregion

        #region User Protocol Nomore
        /// <summary>
        /// User Protocol nomore flag
        /// </summary>
        /// <returns></returns>
        public int GetUserProtocolNomore()
        {
            return this.GetInt32("Info", "UserProtocolNomore", 0);
        }
        /// <summary>
        /// Set user protocol flag
        /// </summary>
        /// <param name="iflag"></param>
        public void SetUserProtocolNomore(int iflag)
        {
            this.WriteValue("Info", "UserProtocolNomore", iflag);
        }
        #endregion
        #region AUTOmatic connect
        /// <summary>
        /// auto connect
        /// </summary>
        /// <returns></returns>
        public int GetAutoConnect()
        {
            return this.GetInt32("Info", "AutoConnect", 0);
        }
        /// <summary>
        /// set auto connectify
        /// </summary>
        /// <param name="iflag"></param>
        public void SetAutoConnect(int iflag)
        {
            this.WriteValue("Info", "AutoConnect", iflag);
        }
        #endregion

        #region flowwarning
        /// <summary>
        /// Get flow warning :in Netflow set page
        /// </summary>
        /// <returns></returns>
        public int GetFlowWarning()
        {
            // Defaults to 1, so the warning is on until set otherwise.
            return this.GetInt32("Info", "FlowWarning", 1);
        }
        /// <summary>
        /// set flow warning
        /// </summary>
        /// <param name="iflag"></param>
        public void SetFlowWarning(int iflag)
        {
            this.WriteValue("Info", "FlowWarning", iflag);
        }
        #endregion

        #region hotspotcheck
        public int GetOpenHotSpotCheck()
        {
            // Defaults to 1 when the key is absent.
            return this.GetInt32("Info", "OpenHotSpotCheck", 1);
        }

        public void SetOpenHotSpotCheck(int iflag)
        {
            this.WriteValue("Info", "OpenHotSpotCheck", iflag);
        }

        #endregion

        #region circle button  flag
        public int GetCBtnFlag()
        {
            return this.GetInt32("Info", "CBtnFlag", 1);
        }
        public void SetCBtnFlag(int iflag)
        {
            this.WriteValue("Info", "CBtnFlag", iflag);
        }
        #endregion
        #region upgradeurl
        public String GetUpgradeFilePath()
        {
            // This uses the same folder Init builds, so the downloaded file sits next to
            // config.ini.
            String fpath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).TrimEnd('\\') + "\\MateTrans";
            return fpath + "\\NewVersion.exe";
        }
        /// <summary>
        /// version of current 
        /// </summary>
        /// <returns></returns>
        public Int32 GetCurrentVer()
        {
            return 0;
        }

        public string GetEnUrl()
        {
            // Returns a fixed value. The EnUrl key written by SetEnUrl is read by GetEnUser, not
            // here.
            return @"http://www.product.example/worldwide/en/index.html";
        }

        public string GetZhUrl()
        {
            // Returns a fixed value. The ZhUrl key written by SetZhUrl is read by GetZhUser
            // instead.
            return @"http://www.product.example/cn/index.html";
        }

        public void SetEnUrl(string enurl)
        {
            // GetEnUser returns this value afterwards in place of its built-in fallback.
            this.WriteValue("Info", "EnUrl", enurl);
        }

        public void SetZhUrl(string zhurl)
        {
            // GetZhUser returns this value afterwards in place of its built-in fallback.
            this.WriteValue("Info", "ZhUrl", zhurl);
        }
        #endregion
        #region flow control flag
        public int GetFlowControlFlag()
        {
            return this.GetInt32("Info", "FlowControlFlag", 0);
        }

        public void SetFlowControlFlag(int iflag)
        {
            this.WriteValue("Info", "FlowControlFlag", iflag);
        }
        #endregion
        #region flow start flag
        public int GetFlowStartFlag()
        {
            return this.GetInt32("Info", "FlowStartFlag", 0);
        }

        public void SetFlowStartFlag(int iflag)
        {
            this.WriteValue("Info", "FlowStartFlag", iflag);
        }
        #endregion

        #region Delete file check
        public int GetDeleteFileCheck()
        {
            return this.GetInt32("Info", "DeleteFileCheck", 0);
        }
        public void SetDeleteFileCheck(int iflag)
        {
            this.WriteValue("Info", "DeleteFileCheck", iflag);
        }
        #endregion
        #region first launch 
        public int GetFirstLaunch()
        {
            // Defaults to 1, so a new or empty config reports a first launch until SetFirstLaunch
            // stores another value.
            return this.GetInt32("Info", "FirstLaunch", 1);
        }

        public void SetFirstLaunch(int iflag)
        {
            this.WriteValue("Info", "FirstLaunch", iflag);
        }
        #endregion
        #region close flage
        public int GetCloseFlage()
        {
            return this.GetInt32("Info", "CloseFlag", 0);
        }
        public void SetCloseFlage(int iflag)
        {
            this.WriteValue("Info", "CloseFlag", iflag);
        }

        public int GetCloseWarnFlag()
        {
            return this.GetInt32("Info", "CloseWarn", 0);
        }
        public void SetCloseWarnFlag(int iflag)
        {
            this.WriteValue("Info", "CloseWarn", iflag);
        }
        #endregion
        #region Legal flags
        /// <summary>
        /// Get EN user protocol url
        /// </summary>
        /// <returns></returns>
        public string GetEnUser()
        {
            // The built-in fallback applies only while the EnUrl key is missing or empty.
            return this.GetString("Info", "EnUrl", @"http://policy.example/policy/user/en");
        }
        /// <summary>
        /// Get zh user protocol url
        /// </summary>
        /// <returns></returns>
        public string GetZhUser()
        {
            // The built-in address is returned only while the ZhUrl key is missing or empty.
            return this.GetString("Info", "ZhUrl", @"http://policy.example/policy/user/zhCN");
        }

        /// <summary>
        /// Reads its own key, not the EnUrl key of GetEnUser, so a stored user protocol url is not
        /// returned as the privacy url.
        /// </summary>
        public string GetEnDBHIDE()
        {
            return this.GetString("Info", "EnDBHIDE", @"http://policy.example/policy/privacy/en");
        }

        /// <summary>
        /// Reads its own key, not the ZhUrl key of GetZhUser.
        /// </summary>
        public string GetZhDBHIDE()
        {
            return this.GetString("Info", "ZhDBHIDE", @"http://policy.example/policy/privacy/zhCN");
        }
        #endregion

        #region gudie flag
        public int GetFirstLanchUGFlag()
        {
            // Defaults to 1 when the key is absent, unlike the other guide flags below, which
            // default to 0.
            return this.GetInt32("Info", "firstlanchugFlag", 1);
        }

        public void SetFirstLanchUGFlag(int iflag)
        {
            this.WriteValue("Info", "firstlanchugFlag", iflag);
        }
        #endregion
        #region guide for split file in index
        public int GetSplitFileUGFlag()
        {
            return this.GetInt32("Info", "splitfileugFlag", 0);
        }

        public void SetSplitFileUGFlag(int iflag)
        {
            this.WriteValue("Info", "splitfileugFlag", iflag);
        }
        #endregion

        #region in split file main page
        public int GetInSplitFileUGFlag()
        {
            return this.GetInt32("Info", "insplitfileugFlag", 0);
        }

        public void SetInSplitFileUGFlag(int iflag)
        {
            this.WriteValue("Info", "insplitfileugFlag", iflag);
        }
        #endregion
        #region in QR code page
        public int GetQRCodeUGFlag()
        {
            return this.GetInt32("Info", "qrcodeugFlag", 0);
        }

        public void SetQRCodeUGFlag(int iflag)
        {
            this.WriteValue("Info", "qrcodeugFlag", iflag);
        }
        #endregion
        #region in open hotspot window
        public int GetHotpotUGFlag()
        {
            return this.GetInt32("Info", "hotpotugFlag", 0);
        }

        public void SetHotpotUGFlag(int iflag)
        {
            this.WriteValue("Info", "hotpotugFlag", iflag);
        }
        #endregion
        #region first lanch main  drag
        public int GetFirstLanchMainDragUGFlag()
        {
            return this.GetInt32("Info", "FirstLanchMainDragUGFlag", 0);
        }

        public void SetFirstLanchMainDragUGFlag(int iflag)
        {
            this.WriteValue("Info", "FirstLanchMainDragUGFlag", iflag);
        }
        #endregion

        public enum em_LanguageSetting
        {
            /// <summary>
            /// Each lowercase member's value equals its index in LanguageDesc, 0 through 56, such
            /// as zh_CN = 56 → "zh-CN". A new language must go at the same position in both.
            /// </summary>
            en_us, //0
            en_gb,
            ar_sa,
            az_Latn_AZ,
            bg_BG,
            bo_CN,
            bs_Latn_BA,
            ca_ES,
            cs_CZ,
            da_DK,
            de_DE,
            el_GR,
            es_ES,
            es_US,
            et_EE,
            eu_ES,
            fa_IR,
            fi_FI,
            fr_FR,
            fr_CA,
            gl_ES,
            hi_IN,
            hr_HR,
            hu_HU,
            id_ID,
            it_IT,
            he_IL,
            ja_JP,
            ka_GE,
            km_KH,
            ko_KR,
            lt_LT,
            lv_LV,
            mk_MK,
            ms_MY,
            my_MM,
            nb_NO,
            nl_NL,
            pl_PL,
            pt_BR,
            pt_PT,
            ro_RO,
            ru_RU,
            si_LK,
            sk_SK,
            sl_SI,
            sr_Latn_RS,
            sv_SE,
            th_TH,
            tr_TR,
            uk_UA,
            ur_PK,
            uz_Latn_UZ,
            vi_VN,
            zh_HK,
            zh_TW,
            zh_CN,
            // The same languages under the names App's startup uses (Sys_Language).
            EN_US = en_us, EN_UK = en_gb, AR_SA = ar_sa, AZ_AZ = az_Latn_AZ, BG_BG = bg_BG, BO_CN = bo_CN, BS_BA = bs_Latn_BA, CA_ES = ca_ES,
            CS_CZ = cs_CZ, DA_DK = da_DK, DE_DE = de_DE, EL_GR = el_GR, ES_ES = es_ES, ES_MX = es_US, ET_EE = et_EE, EU_ES = eu_ES,
            FA_IR = fa_IR, FI_FI = fi_FI, FR_FR = fr_FR, FR_CA = fr_CA, GL_ES = gl_ES, HI_IN = hi_IN, HR_HR = hr_HR, HU_HU = hu_HU,
            ID_ID = id_ID, IT_IT = it_IT, HE_IL = he_IL, JP_JP = ja_JP, KA_GE = ka_GE, KM_KH = km_KH, KO_KR = ko_KR, LT_LT = lt_LT,
            LV_LV = lv_LV, MK_MK = mk_MK, MS_MY = ms_MY, MY_MM = my_MM, NB_NO = nb_NO, NL_NL = nl_NL, PL_PL = pl_PL, PT_BR = pt_BR,
            PT_PT = pt_PT, RO_RO = ro_RO, RU_RU = ru_RU, SI_LK = si_LK, SK_SK = sk_SK, SL_SI = sl_SI, SR_SR = sr_Latn_RS, SV_SE = sv_SE,
            TH_TH = th_TH, TR_TR = tr_TR, UK_UA = uk_UA, UR_IN = ur_PK, UZ_UZ = uz_Latn_UZ, VI_VN = vi_VN, ZH_HK = zh_HK, ZH_TW = zh_TW,
            ZH_CN = zh_CN,
        }

        public enum em_cbtn
        {
            YES,
            NO
        }

        ////netFlow limit ratio


        public enum em_netflow
        {
            /// <summary>
            /// The ordinals 0 through 4 match the five indexes of netflowdb.
            /// </summary>
            em_0,
            em_1,
            em_2,
            em_3,
            em_ever
        }

    }
}
