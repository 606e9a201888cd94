namespace ContralChannelLibrary
{
    /// <summary>
    /// Passed to OnNotify together with an ActionStatus and an optional parameter object.
    /// </summary>
    public enum EventCode
    {
        NONE = 0x0000,
        SCAN = 0x0001,
        OPENCONTROLCHANNEL = 0x0002,
        CLOSECONTROLCHANNEL = 0x0003,

        OPENNETSHARE_REMOTE_HOTSPOT = 0x0004,
        OPENNETSHARE_CONNECT_HOTSPOT = 0x0005,

        CLOSENETSHARE = 0x0006,

        CONTROLCHANNELSTATUS = 0x0007,

        NETSAHRESTATUS = 0x0008,
        FILESHARESTATUS = 0x0009,

        WIFISTATUS = 0x000A,

        OPENNETSHARE_ENABLE_HOTDATA = 0x000B,

        CANCELCONNECTED = 0x000C,

        // The app's names for the same events (NETSAHRESTATUS and WIFISTATUS are raised by no Manager path; the app drops both).
        NM_SCAN = SCAN, NM_OPENCONTROLCHANNEL = OPENCONTROLCHANNEL, NM_CLOSECONTROLCHANNEL = CLOSECONTROLCHANNEL,
        NM_OPENNETSHARE_REMOTE_HOTSPOT = OPENNETSHARE_REMOTE_HOTSPOT, NM_OPENNETSHARE_CONNECT_HOTSPOT = OPENNETSHARE_CONNECT_HOTSPOT,
        NM_HOTDATA_CLOSE = CLOSENETSHARE, NM_CONTROLCHANNELSTATUS = CONTROLCHANNELSTATUS, NM_UPGRADETOHOTDATA = NETSAHRESTATUS,
        NM_FILESHARESTATUS = FILESHARESTATUS, NM_CANCELED = CANCELCONNECTED, NM_DEVSTATUS = WIFISTATUS, HOTDATA_OPEN = OPENNETSHARE_ENABLE_HOTDATA
    }

    public enum ActionStatus
    {
        NONE = 0x0000,

        COMPLETED = 0x0001,

        ERROR = 0x0002,

        RUNNING = 0x0003,

        CLOSED = 0X0004,
        ENABLED = 0X0005,
        DISABLED = 0X0006,
        CANCELED = 0X0007,

        // The app's names for these statuses, each under the event it comes with (a refusal by the phone is DISABLED).
        ScanSuccess = RUNNING, ScanSuccessWithEnabledData = COMPLETED, OpenControlChannelSuccess = COMPLETED, OpenNetShareSuccess = COMPLETED, EnableFileShareSuccess = COMPLETED,
        ScanFailed = ERROR, OpenControlChannelFailed = ERROR, ControlChannelFailed = ERROR, OpenNetShareFailed = ERROR, EnableFileShareFailed = ERROR, ACTION_STARSTATUS_CONNECTIONABNOMAL = ERROR,
        OpenControlChannelRejected = DISABLED, OpenNetShareRejected = DISABLED, EnableHotDataFailed = DISABLED, ACTION_STATUS_BLUETOOTH_DISABLED = DISABLED,
        ControlChannelClosed = CLOSED, HotPositionClosed = CLOSED, ACTION_STARSTATUS_CONTROLCHANEELDISCONNECTED = CLOSED
    }

    public enum BlueTootheDeviceType
	{
        UNDEFINED = 0,
        PHONE = 1,
        COMPUTER = 2,
        // The app's names: a tablet reports the Computer major class.
        Phone = PHONE, Pad = COMPUTER
	};

    public enum ChannelFailedCode
    {
        UNKNOWN = 0X0,
        BT_DISABLED = 0X0001,
        WIFI_DISABLED = 0X0002,
        INTERNET_INTERRUPTED =0X0003
    }

    /// <summary>
    /// HOTSPOTCONNECTED, CONNECTED and DOING take 2, 3 and 4 implicitly, so inserting a member
    /// before them renumbers them.
    /// </summary>
    enum State
    {
        IDLE = 0,

        /// <summary>
        /// hotspot opened.
        /// </summary>
        HOTSPOTOPENED = 0x0001,

        /// <summary>
        /// hotspot connected
        /// </summary>
        HOTSPOTCONNECTED,

        CONNECTED,

        DOING
    }
}
