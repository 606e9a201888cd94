/*
 * Scans on one WLAN interface and looks up a network by its SSID. Find starts a scan and blocks
 * for up to ten seconds on an event that OnScanNotified sets when the adapter reports ScanComplete
 * or ScanFail, then reads the available networks and returns the first whose SSID matches.
 * WiFiClient subscribes OnScanNotified to the adapter's notifications; without that subscription,
 * Find always waits the full timeout.
 */
using System;
using System.Text;
using System.Threading;
using NativeWifi;
using static NativeWifi.Wlan;
using System.Security.Cryptography;

namespace ContralChannelLibrary
{
    class WiFiFinder
    {
        private WlanClient.WlanInterface mAdapter;

        private ManualResetEventSlim mSignal = new ManualResetEventSlim(false);

        public WiFiFinder(WlanClient.WlanInterface a)
        {
            this.mAdapter = a;
        }

        /// <summary>
        /// Decodes only the first SSIDLength bytes as UTF-8; any bytes after that in the array are
        /// ignored.
        /// </summary>
        public static string GetStringForSSID(Wlan.Dot11Ssid ssid)
        {
            return Encoding.UTF8.GetString(ssid.SSID, 0, (int)ssid.SSIDLength);
        }

        /// <summary>
        /// Returns true both when signaled and on timeout, because the bool from Wait is dropped;
        /// only cancellation or a disposed event gives false. Reset after the wait leaves the event
        /// unsignaled for the next scan.
        /// </summary>
        private bool Wait(int ms, CancellationToken token)
        {
            try
            {
                this.mSignal.Wait(ms, token);
                this.mSignal.Reset();
                return true;
            }
            catch(Exception e)
            {
                Log.Instance().Error(this.GetType().Name + ":Wait", e);
                return false;
            }
        }

        private void Pluse()
        {
            try
            {
                this.mSignal.Set();
            }
            catch(Exception e)
            {
                Log.Instance().Error(this.GetType().Name + ":Pluse", e);
            }
        }

        /// <summary>
        /// return null wlan avail if not found
        /// </summary>
        public Wlan.WlanAvailableNetwork Find(string ssid, CancellationToken token)
        {
            // A canceled token, no match or any exception all return a default network with empty
            // fields.
            try
            {
                if(token.IsCancellationRequested)
                {
                    return new WlanAvailableNetwork();
                }
                this.mAdapter.Scan();

                // Continues after a timeout or cancellation as well, reading whatever list the
                // adapter holds at that moment.
                Wait(10000, token);
                var networks = this.mAdapter.GetAvailableNetworkList(0);

                foreach (Wlan.WlanAvailableNetwork w in networks)
                {
                    Log.Instance().Error(this.GetType().Name + "Scan", " " + GetStringForSSID(w.dot11Ssid));
                    if (ssid == GetStringForSSID(w.dot11Ssid))
                    {
                        Log.Instance().Info(this.GetType().Name + "Scan", ssid + " founded.");
                        return w;
                    }
                }

                return new WlanAvailableNetwork();
            }
            catch (Exception e)
            {
                Log.Instance().Error(this.GetType().Name + ":Find", e);
                return new WlanAvailableNetwork();
            }
        }

        /// <summary>
        /// Ignores sources other than ACM; a finished or failed scan both release the waiting Find.
        /// </summary>
        public void OnScanNotified(Wlan.WlanNotificationData notifyData)
        {
            if (notifyData.notificationSource != Wlan.WlanNotificationSource.ACM)
                return;
            switch ((Wlan.WlanNotificationCodeAcm)notifyData.notificationCode)
            {
                case Wlan.WlanNotificationCodeAcm.ScanComplete:
                    Log.Instance().Info("WiFiFinder:OnScanNotified", "ScanComplete");
                    this.Pluse();
                    break;
                case Wlan.WlanNotificationCodeAcm.ScanFail:
                    Log.Instance().Info("WiFiFinder:OnScanNotified", "ScanFail");
                    this.Pluse();
                    break;

                default:
                    Log.Instance().Info("WiFiFinder:OnScanNotified", ((Wlan.WlanNotificationCodeAcm)notifyData.notificationCode).ToString());
                    break;
            }
        }
    }
}
