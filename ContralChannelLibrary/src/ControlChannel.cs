/*
 * Declares the library's public callbacks for event notifications, finished upgrade downloads and
 * found Wi-Fi networks, plus internal contracts: a watcher switched on and off that reports a
 * traffic count, a context that receives notifications, and a state with scan, connect,
 * disconnect, enter and exit steps.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Collections.Concurrent;
using NativeWifi;
using System.Net.NetworkInformation;



namespace ContralChannelLibrary
{
    public delegate void OnNotify(EventCode action, ActionStatus ret, object parms);

    public delegate void OnNewVersionDownloadCompleteDelegate(UpgradeInfo info);

    public delegate void OnNetworkFound(Wlan.WlanAvailableNetwork w);

    internal delegate void OnReceivedHwMessage(Message msg);

    internal interface IWatcher
    {
        void SwitchOn();

        void SwitchOff();

        ulong GetTrafficStatistics();
    }

    internal interface IContext
    {
        void Notify(EventCode action, ActionStatus ret, object parms);
    }

    internal interface IState
	{
        List<string> Scan();

        void Connect(int idx);

        void Disconnect();

        void Enter(object param);

        void Exit();
    }

    internal enum RetCodeType
	{
        FALSE = 0x0000,
        TRUE = 0x0001,
        /// <summary>
        /// BUSY takes the next value after TRUE, 0x0002.
        /// </summary>
        BUSY
    }

    
}
