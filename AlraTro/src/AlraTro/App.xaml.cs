/*
 * Sets up this WPF application at startup and decides whether this copy may keep running.
 * Application_Startup first attaches two loggers for unhandled exceptions, then turns the UI
 * culture into a lowercase code (or takes a configured debug code) and walks a fixed chain of
 * culture-code lists. The first list that matches gives one Sys_Language index, which is passed to
 * ConfigManager through LanguageSelection and SetLanguageFlag. CheckPreviousInstance then looks
 * for another process with the same name: if it finds one, it sends that copy a localized text and
 * ends this process; otherwise it creates a named mutex. After that, the flow flag is cleared and
 * the tray manager is created. The file also holds window-activation imports, a mutex release
 * helper and a small menu-item model whose alignment follows the environment.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Sys_Language = SylaNia.DataLayer.ConfigManager.em_LanguageSetting;

namespace AlraTro
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Used both as the process name for GetProcessesByName, which takes the executable name
        /// without ".exe", and as the window title for FindWindow.
        /// </summary>
        static String STR_APP_NAME = "MateTrans";
        /// <summary>
        /// Holds the named mutex created by CheckPreviousInstance after the process scan finds no
        /// other copy. It is static, so it lives for the whole process, and DisposeMutex is the
        /// only code here that disposes and clears it.
        /// </summary>
        private static System.Threading.Mutex mSingleInstance;

        /// <summary>
        /// Win32 import used only by HandleRunningInstance to change the show state of a window
        /// handle. The call is asynchronous, so it does not wait for the target window to process
        /// the change.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);


        /// <summary>
        /// With CharSet.Auto the string arguments are marshalled as Unicode on current Windows. A
        /// null class name makes the search match on the window title alone.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Brings the given window to the front. Windows may refuse this when the calling process
        /// is not the foreground one, and the bool result reports that.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Returns true only when one comma-separated entry of strarray equals strcontain, ignoring
        /// case and surrounding spaces. For example, ("bo-CN,bo-IN", "bo-in") is true. Any
        /// exception, such as a null argument, is swallowed and the method returns false. Every
        /// match is written to the log.
        /// </summary>
        private bool StrArrayContains(string strarray, string strcontain)
        {
            // The whole scan is wrapped, so a null strarray or strcontain ends in the catch block
            // and the method returns false instead of throwing into Application_Startup.
            try
            {
                // For example, "ca-AD,ca-ES,ca-FR,ca-IT" splits into four entries. Split has
                // already removed every comma, so of the two trims only the space trim can change
                // an entry.
                string[] strs = strarray.Split(',');
                // This is a linear scan over the entries in list order. It stops at the first
                // equal entry, so the cost grows with list length only for codes that don't match
                // or that sit late in the list.
                foreach (string str in strs)
                {
                    // Both sides are lowercased, so mixed-case entries such as "az-Latn-AZ" still
                    // match the lowercased lang "az-latn-az".
                    if (str.Trim(',').Trim(' ').ToLower().Equals(strcontain.ToLower()))
                    {
                        // The whole list and the code are logged together at Error level, so each
                        // successful branch test leaves one entry showing which list matched.
                        CoffeeShare.Common.Logger.Instance.Error("contains", string.Format("{0} - {1}", strarray, strcontain));
                        // Returning on the first hit means a code listed twice in the same string
                        // is logged only once.
                        return true;
                    }
                }
            }
            catch
            {
                
            }
            // Reached both when no entry matched and after a swallowed exception. Callers cannot
            // tell these two cases apart.
            return false;
        }
        /// <summary>
        /// Runs before the window named by StartupUri is created, so the language is already chosen
        /// when MainWindow is built. The steps must stay in this order: the error handlers, then
        /// the language choice, then the instance check (it sends the window title that the
        /// language dictionary holds), then the tray icon.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Handled is never set to true, so after logging, the dispatcher exception still
            // counts as unhandled and the application ends as it normally would.
            Application.Current.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
            // This handler is notified of exceptions on any thread. It can only log; it cannot
            // keep the process alive.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            				
            // Lowercased once here so every comparison below is case-insensitive. The source is
            // CurrentUICulture, the display language, not the regional format culture.
            string lang = System.Globalization.CultureInfo.CurrentUICulture.Name.ToLower();
            // Built from CurrentUICulture directly, not from lang. The log therefore shows the
            // system's real culture in its original casing, even when the debug flag later
            // replaces lang.
            var tempmsg = string.Format("region: \r\nname:{0} \r\ndspname:{1} \r\nengname:{2} \r\nnativename:{3}"
                                        , System.Globalization.CultureInfo.CurrentUICulture.Name
                                        , System.Globalization.CultureInfo.CurrentUICulture.DisplayName
                                        , System.Globalization.CultureInfo.CurrentUICulture.EnglishName
                                        , System.Globalization.CultureInfo.CurrentUICulture.NativeName
                                        );
            // This is logged at Info level before any override is applied, so the log holds the
            // system culture next to the debug value written below it.
            CoffeeShare.Common.Logger.Instance.Info("运行语言", tempmsg);
            // When the debug flag is 1, the configured debug language replaces the system culture
            // name entirely. It is lowercased only when non-empty. A value that matches no list
            // falls through to US English.
            if (SylaNia.DataLayer.ConfigManager.Instance.GetDebugFlag()== 1)
            {
                // The configured string takes the place of the culture code. For example, a debug
                // value of "DE-de" becomes "de-de" and then takes the DE_DE branch, just as a real
                // German UI culture would.
                lang = SylaNia.DataLayer.ConfigManager.Instance.GetDebugLangFlag();
                if (!string.IsNullOrEmpty(lang))
                {
                    lang = lang.ToLower();
                }
                // This logs the value after lowercasing, which is exactly what the branch chain
                // will compare.
                CoffeeShare.Common.Logger.Instance.Info("Application_Startup:Open_Debug", lang);
            }

            // Branches are tried top to bottom and the first match wins. A code that appears in
            // two lists, or that equals an earlier LanguageDesc entry, goes to the earlier branch.
            // Matching is exact and ignores case, with no prefix or parent-culture fallback. For
            // example, "en-gb" matches the UK list, but a bare "en" or an unlisted "en-xx" matches
            // nothing and falls through to US English.
            if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.EN_US].ToLower())
                || StrArrayContains("en-001,en-029,en-150,en-AG,en-AI,en-AS,en-BB,en-BM,en-BW,en-BZ,en-CA,en-CC,en-CK,en-CM,en-CX,en-DM,en-ER,en-FJ,en-FK,en-FM,en-GD,en-GG,en-GH,en-GM,en-GU,en-GY,en-ID,en-IM,en-IO,en-JE,en-JM,en-KE,en-KI,en-KN,en-KY,en-LC,en-LR,en-LS,en-MG,en-MH,en-MP,en-MS,en-MU,en-MW,en-NA,en-NF,en-NG,en-NU,en-PH,en-PN,en-PR,en-PW,en-RW,en-SB,en-SC,en-SD,en-SH,en-SL,en-SS,en-SX,en-SZ,en-TC,en-TK,en-TO,en-TT,en-TV,en-TZ,en-UG,en-UM,en-US,en-VC,en-VG,en-VI,en-VU,en-ZA,en-ZM,en-ZW", lang))
            {
                // Each branch makes the same pair of calls with a single index: LanguageSelection
                // first, then SetLanguageFlag. Trace: a UI culture of en-CA becomes "en-ca". If it
                // isn't the EN_US LanguageDesc entry, StrArrayContains still finds en-CA in this
                // list, so EN_US is chosen and no later branch is tested.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.EN_US);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.EN_US);
            }
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.EN_UK].ToLower())
             || StrArrayContains("en-AU,en-BE,en-BS,en-GB,en-GI,en-HK,en-IE,en-IN,en-MO,en-MT,en-MY,en-NR,en-NZ,en-PG,en-PK,en-SG,en-WS", lang))
            {
                // Codes such as en-GB, en-AU, en-IN and en-HK reach this branch. The US list is
                // tested first, so a code added to both lists would never get here.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.EN_UK);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.EN_UK);
            }
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.AR_SA].ToLower())
            || StrArrayContains("ar-001,ar-AE,ar-BH,ar-DJ,ar-DZ,ar-EG,ar-ER,ar-IL,ar-IQ,ar-JO,ar-KM,ar-KW,ar-LB,ar-LY,ar-MA,ar-MR,ar-OM,ar-PS,ar-QA,ar-SA,ar-SD,ar-SO,ar-SS,ar-SY,ar-TD,ar-TN,ar-YE", lang))
            {
                // Every listed Arabic region, for example ar-EG or ar-MA, shares the single AR_SA
                // index.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.AR_SA);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.AR_SA);
            }
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.AZ_AZ].ToLower())
            || StrArrayContains("az-Latn-AZ", lang))
            {
                // Only the Latin-script code is listed. Any other Azerbaijani code reaches this
                // branch only if it equals the AZ_AZ LanguageDesc entry; otherwise it falls
                // through to US English.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.AZ_AZ);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.AZ_AZ);
            }
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.BG_BG].ToLower())
           || StrArrayContains("bg-BG", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.BG_BG);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.BG_BG);
            }
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.BO_CN].ToLower())
           || StrArrayContains("bo-CN,bo-IN", lang))
            {
                // bo-IN is sent to the same BO_CN index as bo-CN.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.BO_CN);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.BO_CN);
            }
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.BS_BA].ToLower())
           || StrArrayContains("bs-Latn-BA", lang))
            {
                // bs-Latn-BA lands here. The other Bosnia-region codes take different branches:
                // hr-BA goes to HR_HR and sr-Latn-BA to SR_SR.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.BS_BA);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.BS_BA);
            }

            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.CA_ES].ToLower())
            || StrArrayContains("ca-AD,ca-ES,ca-FR,ca-IT", lang))
            {
                // All four Catalan regions, including ca-FR and ca-IT, share the CA_ES index.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.CA_ES);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.CA_ES);
            }
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.CS_CZ].ToLower())
           || StrArrayContains("cs-CZ", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.CS_CZ);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.CS_CZ);
            }
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.DA_DK].ToLower())
           || StrArrayContains("da-DK,da-GL", lang))
            {
                // da-GL is grouped with da-DK.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.DA_DK);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.DA_DK);
            }
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.DE_DE].ToLower())
           || StrArrayContains("de-AT,de-BE,de-CH,de-DE,de-LI,de-LU", lang))
            {
                // All six German regions share one index. For example, "de-ch" matches the entry
                // de-CH.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.DE_DE);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.DE_DE);
            }
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.EL_GR].ToLower())
           || StrArrayContains("el-GR,el-CY", lang))
            {
                // el-CY is grouped with el-GR.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.EL_GR);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.EL_GR);
            }
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.ES_ES].ToLower())
           || StrArrayContains("es-ES,es-GQ,es-PH", lang))
            {
                // Only es-ES, es-GQ and es-PH are sent to ES_ES. The next branch takes es-419 and
                // the listed American regions.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.ES_ES);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.ES_ES);
            }

            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.ES_MX].ToLower())
            || StrArrayContains("es-419,es-AR,es-BO,es-CL,es-CO,es-CR,es-CU,es-DO,es-EC,es-GT,es-HN,es-MX,es-NI,es-PA,es-PE,es-PR,es-PY,es-SV,es-US,es-UY,es-VE", lang))
            {
                // es-US lands here under ES_MX, while en-US went to EN_US in the first branch. The
                // ES_ES branch above runs first, so a code listed in both Spanish lists would
                // never reach this one.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.ES_MX);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.ES_MX);
            }

            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.ET_EE].ToLower())
           || StrArrayContains("et-EE", lang))
            {
                // This single-entry list matches only "et-ee", so for this language only the exact
                // Estonian code selects ET_EE.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.ET_EE);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.ET_EE);
            }
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.EU_ES].ToLower())
           || StrArrayContains("eu-ES", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.EU_ES);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.EU_ES);
            }
           
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.FA_IR].ToLower())
           || StrArrayContains("fa-IR", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.FA_IR);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.FA_IR);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.FI_FI].ToLower())
          || StrArrayContains("fi-FI", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.FI_FI);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.FI_FI);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.FR_FR].ToLower())
          || StrArrayContains("fr-029,fr-BE,fr-BF,fr-BI,fr-BJ,fr-BL,fr-CD,fr-CF,fr-CG,fr-CH,fr-CI,fr-CM,fr-DJ,fr-DZ,fr-FR,fr-GA,fr-GF,fr-GN,fr-GP,fr-GQ,fr-HT,fr-KM,fr-LU,fr-MA,fr-MC,fr-MF,fr-MG,fr-ML,fr-MQ,fr-MR,fr-MU,fr-NC,fr-NE,fr-PF,fr-PM,fr-RE,fr-RW,fr-SC,fr-SN,fr-SY,fr-TD,fr-TG,fr-TN,fr-VU,fr-WF,fr-YT", lang))
            {
                // fr-CA is not in this list, so a Canadian French culture passes this branch and
                // reaches FR_CA next. Putting fr-CA into this list would make the FR_CA branch
                // unreachable for that code.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.FR_FR);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.FR_FR);
            }

            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.FR_CA].ToLower())
            || StrArrayContains("fr-CA", lang))
            {
                // This is reached only because the FR_FR list above leaves out fr-CA.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.FR_CA);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.FR_CA);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.GL_ES].ToLower())
          || StrArrayContains("gl-ES", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.GL_ES);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.GL_ES);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.HI_IN].ToLower())
          || StrArrayContains("hi-IN", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.HI_IN);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.HI_IN);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.HR_HR].ToLower())
           || StrArrayContains("hr-HR,hr-BA", lang))
            {
                // hr-BA is grouped here with hr-HR, not with the Bosnian branch above.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.HR_HR);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.HR_HR);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.HU_HU].ToLower())
           || StrArrayContains("hu-HU", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.HU_HU);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.HU_HU);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.ID_ID].ToLower())
           || StrArrayContains("id-ID", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.ID_ID);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.ID_ID);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.IT_IT].ToLower())
           || StrArrayContains("it-CH,it-IT,it-SM", lang))
            {
                // it-CH and it-SM share the IT_IT index.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.IT_IT);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.IT_IT);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.HE_IL].ToLower())
           || StrArrayContains("he-IL", lang))
            {
                // This branch comes after IT_IT and not in alphabetical order. Since no code
                // appears in both lists, the position changes nothing.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.HE_IL);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.HE_IL);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.JP_JP].ToLower())
           || StrArrayContains("ja-JP", lang))
            {
                // The list entry is ja-JP, while the enum member is named JP_JP. Matching depends
                // only on this list and on the LanguageDesc entry, not on the member name.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.JP_JP);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.JP_JP);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.KA_GE].ToLower())
          || StrArrayContains("ka-GE", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.KA_GE);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.KA_GE);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.KM_KH].ToLower())
           || StrArrayContains("km-KH", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.KM_KH);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.KM_KH);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.KO_KR].ToLower())
          || StrArrayContains("ko-KR", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.KO_KR);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.KO_KR);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.LT_LT].ToLower())
           || StrArrayContains("lt-LT", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.LT_LT);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.LT_LT);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.LV_LV].ToLower())
           || StrArrayContains("lv-LV", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.LV_LV);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.LV_LV);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.MK_MK].ToLower())
           || StrArrayContains("mk-MK", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.MK_MK);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.MK_MK);
            }
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.MS_MY].ToLower())
           || StrArrayContains("ms-BN,ms-MY,ms-SG", lang))
            {
                // ms-BN and ms-SG are grouped with ms-MY.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.MS_MY);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.MS_MY);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.MY_MM].ToLower())
           || StrArrayContains("my-MM", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.MY_MM);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.MY_MM);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.NB_NO].ToLower())
           || StrArrayContains("nb-NO,nb-SJ,nn-NO", lang))
            {
                // nn-NO is grouped with nb-NO and nb-SJ, so both Norwegian written forms get the
                // NB_NO index.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.NB_NO);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.NB_NO);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.NL_NL].ToLower())
           || StrArrayContains("nl-AW,nl-BE,nl-BQ,nl-CW,nl-NL,nl-SR,nl-SX", lang))
            {
                // nl-BE and the listed Caribbean regions share the NL_NL index.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.NL_NL);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.NL_NL);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.PL_PL].ToLower())
           || StrArrayContains("pl-PL", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.PL_PL);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.PL_PL);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.PT_BR].ToLower())
           || StrArrayContains("pt-BR,pt-ST", lang))
            {
                // Only pt-BR and pt-ST are sent to PT_BR. The remaining Portuguese regions are in
                // the PT_PT list that follows.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.PT_BR);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.PT_BR);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.PT_PT].ToLower())
           || StrArrayContains("pt-AO,pt-CV,pt-GW,pt-MO,pt-MZ,pt-PT,pt-TL", lang))
            {
                // pt-AO, pt-MZ and the other listed regions, together with pt-PT, share this
                // index.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.PT_PT);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.PT_PT);
            }
           
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.RO_RO].ToLower())
           || StrArrayContains("ro-RO,ro-MD", lang))
            {
                // ro-MD is grouped with ro-RO.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.RO_RO);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.RO_RO);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.RU_RU].ToLower())
           || StrArrayContains("ru-BY,ru-KG,ru-KZ,ru-MD,ru-RU,ru-UA", lang))
            {
                // ru-UA, ru-KZ and the other listed regions share the RU_RU index.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.RU_RU);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.RU_RU);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.SI_LK].ToLower())
           || StrArrayContains("si-LK", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.SI_LK);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.SI_LK);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.SK_SK].ToLower())
           || StrArrayContains("sk-SK", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.SK_SK);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.SK_SK);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.SL_SI].ToLower())
           || StrArrayContains("sl-SI", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.SL_SI);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.SL_SI);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.SR_SR].ToLower())
           || StrArrayContains("sr-Latn-BA,sr-Latn-ME,sr-Latn-RS,sr-Latn-XK", lang))
            {
                // Only Latin-script codes are listed. A code such as sr-Cyrl-RS is in no list and
                // falls through to US English, unless it equals a LanguageDesc entry.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.SR_SR);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.SR_SR);
            }
           
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.SV_SE].ToLower())
           || StrArrayContains("sv-AX,sv-FI,sv-SE", lang))
            {
                // sv-FI and sv-AX share the SV_SE index.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.SV_SE);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.SV_SE);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.TH_TH].ToLower())
           || StrArrayContains("th-TH", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.TH_TH);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.TH_TH);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.TR_TR].ToLower())
           || StrArrayContains("tr-TR,tr-CY", lang))
            {
                // tr-CY is grouped with tr-TR.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.TR_TR);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.TR_TR);
            }
           
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.UK_UA].ToLower())
           || StrArrayContains("uk-UA", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.UK_UA);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.UK_UA);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.UR_IN].ToLower())
           || StrArrayContains("ur-PK,ur-IN", lang))
            {
                // ur-PK and ur-IN both go to the UR_IN index.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.UR_IN);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.UR_IN);
            }
           
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.UZ_UZ].ToLower())
           || StrArrayContains("uz-Latn-UZ", lang))
            {
                // As with the other Latin-script codes, only uz-Latn-UZ is listed here.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.UZ_UZ);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.UZ_UZ);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.VI_VN].ToLower())
           || StrArrayContains("vi-VN", lang))
            {
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.VI_VN);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.VI_VN);
            }
           
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.ZH_HK].ToLower())
           || StrArrayContains("zh-HK,zh-MO", lang))
            {
                // zh-HK and zh-MO land here. The simplified-script forms zh-Hans-HK and zh-Hans-MO
                // are listed under ZH_CN further down, so the script tag decides which branch a
                // Hong Kong or Macao code takes.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.ZH_HK);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.ZH_HK);
            }
           
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.ZH_TW].ToLower())
           || StrArrayContains("zh-TW", lang))
            {
                // Only zh-TW is listed. A code such as zh-Hant-TW matches only if it equals the
                // ZH_TW LanguageDesc entry.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.ZH_TW);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.ZH_TW);
            }
            
            else if (lang.Equals(SylaNia.DataLayer.ConfigManager.LanguageDesc[(int)Sys_Language.ZH_CN].ToLower())
           || StrArrayContains("zh-CN,zh-Hans-HK,zh-Hans-MO,zh-SG", lang))
            {
                // This is the last listed branch, reached by codes such as zh-SG or "zh-hans-hk".
                // A bare "zh" matches here only if it equals the ZH_CN LanguageDesc entry;
                // otherwise it goes to the else below.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.ZH_CN);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.ZH_CN);
            }
           
            else
            {
                // This makes the same pair of calls as the first branch, so an unlisted code and a
                // US code leave ConfigManager in the same state.
                SylaNia.DataLayer.ConfigManager.Instance.LanguageSelection((int)Sys_Language.EN_US);
                SylaNia.DataLayer.ConfigManager.Instance.SetLanguageFlag((int)Sys_Language.EN_US);
            }
             // GetLanguageFlag is used as an index into LanguageDesc, so every branch above must
             // store a valid Sys_Language index. The final else guarantees that some index is
             // always stored.
             tempmsg = string.Format("Init Laguage OK: {0}", SylaNia.DataLayer.ConfigManager.LanguageDesc[SylaNia.DataLayer.ConfigManager.Instance.GetLanguageFlag()]);
             // The stored index is read back through GetLanguageFlag instead of using lang, so the
             // message shows the LanguageDesc text of what was actually chosen. For example, an
             // unmatched "en" logs the EN_US entry. It is written at Error level, like the matches
             // inside StrArrayContains.
             CoffeeShare.Common.Logger.Instance.Error("运行语言", tempmsg);
            // If another copy is found, the process exits before any tray setup.
            this.CheckPreviousInstance();

            // The flow-start flag is reset to 0 before the tray instance is created, so the tray
            // starts from a cleared state.
            SylaNia.DataLayer.ConfigManager.Instance.SetFlowStartFlag(0);
            // Reached only when CheckPreviousInstance returns normally, meaning no other copy was
            // found or the process scan threw and was logged.
            AlraTro.DataLayer.NotifyIconManager.CreateInstance();
        }

        /// <summary>
        /// This handler is attached in Application_Startup before anything else runs, so it also
        /// covers failures during language selection.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object and need not derive from Exception, which is why
            // ToString is used.
            CoffeeShare.Common.Logger.Instance.Error("App:CurrentDomain_UnhandledException", e.ExceptionObject.ToString());
            
        }

        /// <summary>
        /// This handler runs on the dispatcher thread for exceptions raised by UI-thread work.
        /// </summary>
        private void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {            
            // The stack trace and message go in as two separate entries. Inner exceptions are not
            // written.
            CoffeeShare.Common.Logger.Instance.Error("App:Current_DispatcherUnhandledException", e.Exception.StackTrace);
            // Only the top exception's message is written, after its stack trace.
            CoffeeShare.Common.Logger.Instance.Error("App:Current_DispatcherUnhandledException", e.Exception.Message);
        }

        /// <summary>
        /// This exit handler does no work.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {

        }

        //检测是否已运行实例  
        private void CheckPreviousInstance()
        {
            // Any exception in the scan, the message send or the mutex creation is caught by the
            // single handler below.
            try
            {
                // The current process is also returned by GetProcessesByName, so it is skipped by
                // comparing Ids. Any other process with the same name counts as a running copy.
                Process current = Process.GetCurrentProcess();
                // Only processes whose name equals STR_APP_NAME are returned. A copy started from
                // an executable with another name is not seen by this check.
                Process[] localAll = Process.GetProcessesByName(STR_APP_NAME);
                // The array also holds the current process, so one entry is skipped, and any
                // second entry ends this copy.
                foreach (Process process in localAll)
                {
                    // Process Ids are unique among running processes, so the comparison reliably
                    // excludes only the current process.
                    if (process.Id != current.Id)
                    {
                        // TryFindResource returns null when "formorewindow" is not defined, and
                        // that null is what gets sent.
                        string tempmsg = Application.Current.TryFindResource("formorewindow") as string;
                        // The resource is looked up at the application level, after the language
                        // branch has run, and the text is passed with the fixed tag "moreprocess".
                        AlraTro.DataLayer.ProcessMessageHelper.SendMessage(tempmsg, "moreprocess");
                        // Exit code 0 ends the whole process at once. Nothing after this point in
                        // startup runs for the second copy.
                        System.Environment.Exit(0);
                        // Environment.Exit does not return, so this line is not reached at run
                        // time.
                        return;
                    }
                }
                // This runs only when the scan found no other process. initiallyOwned is true, so
                // the creating thread asks for ownership, and the object stays in the static field
                // until DisposeMutex.
                mSingleInstance = new Mutex(true, STR_APP_NAME);
            }
            catch (Exception ex)
            {
                // A failure while listing processes is logged and startup continues, so the second
                // copy then keeps running.
                CoffeeShare.Common.Logger.Instance.Error("App:CheckPreviousInstance", ex.Message);
            }
        }

        //设置前进实例  
        private static bool HandleRunningInstance()
        {
            // FindWindow matches by window title with no class name. It returns IntPtr.Zero when
            // no window has that title.
            IntPtr processWndHandle = FindWindow(null, STR_APP_NAME);
            // 1 is SW_SHOWNORMAL, which restores a minimized window before it is brought to the
            // front. The method returns true whatever the Win32 calls report.
            ShowWindowAsync(processWndHandle, 1);
            // This acts on the handle returned by FindWindow. When that is IntPtr.Zero, both Win32
            // calls have no window to act on.
            SetForegroundWindow(processWndHandle);
            // The result is constant, so a caller cannot learn from it whether a window was found.
            return true;
        }



        //务必调用此方法将Mutex释放
        public static void DisposeMutex()
        {
            // Errors from Dispose are caught here and written to the log, so DisposeMutex itself
            // does not throw.
            try
            {
                // Clearing the field after Dispose makes a second call a no-op. Errors are logged,
                // not rethrown, so callers on shutdown are not interrupted.
                if (mSingleInstance != null)
                {
                    // Dispose releases the handle to the named mutex held by this process.
                    mSingleInstance.Dispose();
                    // Setting the field to null makes the null check skip any later call.
                    mSingleInstance = null;
                }
            }
            catch (Exception e)
            {
                // Only the exception message is kept. The stack trace is not written.
                CoffeeShare.Common.Logger.Instance.Error("App:DisposeMutex", e.Message);
            }
        }
    }

    /// <summary>
    /// Item model for a menu entry. Its text alignment follows the UI alignment reported by
    /// EnvironmentVM.
    /// </summary>
    public class menuitemstruct : ViewModel.ViewModelBase
    {
        /// <summary>
        /// This is a plain auto-property, so changing it raises no PropertyChanged, unlike
        /// TextAlignment, and bound views keep the old text until they rebind.
        /// </summary>
        public string menuitemname { get; set; }
        /// <summary>
        /// This backing field only caches the last value computed by the getter or passed to the
        /// setter. No code here reads it without first overwriting it.
        /// </summary>
        System.Windows.TextAlignment textAlignment;
        public System.Windows.TextAlignment TextAlignment
        {
            get
            {
                // Recomputed on every read: Right only when the environment reports Right, Left
                // for every other value. A value stored through the setter is overwritten at the
                // next read.
                UIAlignment alignment= ViewModel.EnvironmentVM.GetUIAlignment();
                // Every UIAlignment value other than Right, whatever it is, maps to Left.
                if (alignment == UIAlignment.Right)
                {
                    textAlignment = System.Windows.TextAlignment.Right;
                }
                else
                {
                    textAlignment = System.Windows.TextAlignment.Left;
                }
                // The returned value comes from the environment on every read, so bindings that
                // re-read this property pick up a changed UI direction.
                return textAlignment;
            }
            set
            {
                // The stored value lasts only until the next read of the getter.
                textAlignment = value;
                // The notification makes bindings re-read the getter, which returns the
                // environment's alignment, not necessarily the value just set.
                OnPropertyChanged("TextAlignment");
            }
        }
    }
}
