/*
 * Holds one process-wide set of callback slots that other code fills in to learn of connection,
 * sharing, hotspot and scan events. Each slot is a public delegate field or property taking an
 * ActionStatus with an untyped payload, or a ConnectionState. The single instance is built on
 * first access to Instance, and CreateInstance replaces it. NotifyMtpConnectionChanged forwards a
 * state to OnMtpConnectionChanged and logs, rather than rethrows, any exception a handler raises.
 */
using System;
using ContralChannelLibrary;
using CoffeeShare.Common;

namespace SylaNia.DataLayer
{
    public class NotifyCenter
    {
        public delegate void NM_WIFISTATUS(ActionStatus actstatus, Object transobj); //general
        /// <summary>
        /// Action fields accept several handlers through +=; a plain assignment drops those added
        /// before it.
        /// </summary>
        public System.Action<ConnectionState> OnMtpConnectionChanged;
        public System.Action<ActionStatus, Object> OnFileShareStatus;
        public System.Action<ActionStatus, Object> OnEnableHotData;
        public System.Action<ActionStatus, Object> OnHotDataClose;
        public System.Action<ConnectionState> OnCancelConnect;
        public delegate void NM_CLOSECONTROLCHANNEL(ContralChannelLibrary.ActionStatus actstatus, Object transobj);//general
        public delegate void NM_CLOSENETSHARE(ContralChannelLibrary.ActionStatus actstatus, Object transobj);        //general
        public delegate void NM_CONTROLCHANNELSTATUS(ContralChannelLibrary.ActionStatus actstatus, Object transobj);//general
        public delegate void NM_FILESHARESTATUS(ContralChannelLibrary.ActionStatus actstatus, Object transobj);//general
        public delegate void NM_NETSAHRESTATUS(ContralChannelLibrary.ActionStatus actstatus, Object transobj);//general
        public delegate void NM_NONE(ContralChannelLibrary.ActionStatus actstatus, Object transobj);//general
        public delegate void NM_OPENCONTROLCHANNEL(ContralChannelLibrary.ActionStatus actstatus, Object transobj);//general
        public delegate void NM_OPENNETSHARE_CONNECT_HOTSPOT(ContralChannelLibrary.ActionStatus actstatus, Object transobj);//general
        public delegate void NM_OPENNETSHARE_REMOTE_HOTSPOT(ContralChannelLibrary.ActionStatus actstatus, Object transobj);//general
        public delegate void NM_SCAN(ContralChannelLibrary.ActionStatus actstatus, Object transobj);      //routeService//general

        /// <summary>
        /// Each property holds one delegate value that any caller can replace; this class never
        /// invokes these properties itself.
        /// </summary>
        public NM_NONE OnNM_NONE { get; set; }
        /// <summary>
        /// scan event
        /// </summary>
        public NM_SCAN OnNM_SCAN { get; set; }
        /// <summary>
        /// open the control channel
        /// </summary>
        public NM_OPENCONTROLCHANNEL OnNM_OPENCONTROLCHANNEL { get; set; }
        /// <summary>
        /// close the control channel
        /// </summary>
        public NM_CLOSECONTROLCHANNEL OnNM_CLOSECONTROLCHANNEL { get; set; }
        /// <summary>
        /// open share net
        /// </summary>
        public NM_OPENNETSHARE_REMOTE_HOTSPOT OnNM_OPENNETSHARE_REMOTE_HOTSPOT { get; set; }
        /// <summary>
        /// Open net through self net
        /// </summary>
        public NM_OPENNETSHARE_CONNECT_HOTSPOT OnNM_OPENNETSHARE_CONNECT_HOTSPOT { get; set; }
        /// <summary>
        /// Close Netshare
        /// </summary>
        public NM_CLOSENETSHARE OnNM_CLOSENETSHARE { get; set; }

        // the status of controlchannel
        public NM_CONTROLCHANNELSTATUS OnNM_CONTROLCHANNELSTATUS { get; set; }

        // The status of NetShare
        public NM_NETSAHRESTATUS OnNM_NETSAHRESTATUS { get; set; }

        /// <summary>
        /// file transfer net state
        /// </summary>
        public NM_FILESHARESTATUS OnNM_FILESHARESTATUS { get; set; }
        /// <summary>
        /// wifi connection status
        /// </summary>
        public NM_WIFISTATUS OnNM_WIFISTATUS { get; set; }


        #region singlton
        private static NotifyCenter instance;
        public static NotifyCenter Instance
        {
            get
            {
                if (instance == null)
                {
                    CreateInstance();
                }
                return instance;
            }
        }
        /// <summary>
        /// Replacing the instance drops every handler assigned on the old one.
        /// </summary>
        public static void CreateInstance()
        {
            instance = new NotifyCenter();
        }
        #endregion

        /// <summary>
        /// The constructor is private, so all callers share the instance from Instance.
        /// </summary>
        private NotifyCenter()
        {

        }

        /// <summary>
        /// notify mtp
        /// </summary>
        /// <param name="state"></param>
        public void NotifyMtpConnectionChanged(ConnectionState state)
        {
            try
            {
                // The field is null until a handler has been added.
                if (OnMtpConnectionChanged != null)
                {
                    // With several handlers, an exception from one stops the handlers after it
                    // from running.
                    OnMtpConnectionChanged(state);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the caller never sees the failure.
                CoffeeShare.Common.Logger.Instance.Error("NotifyCenter:NotifyMtpDisconnected", ex.Message);
            }
        }
    }
}
