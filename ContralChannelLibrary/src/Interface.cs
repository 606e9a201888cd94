namespace ContralChannelLibrary
{
    /// <summary>
    /// Message codes exchanged with the remote device, so existing values must not change. Most
    /// requests are followed by their reply at the next value.
    /// </summary>
    internal enum MessageType
    {
        NONE = 0x0000,

        REQUEST_OPEN = 0x0001,

        REPLY_OPEN = 0x0002,

        REQUEST_CLOSE = 0x0003,

        REPLY_CLOSE = 0x0004,


        REQUEST_OPEN_NETWORKSHARE = 0x0005,

        REPLY_OPEN_NETWORKSHARE = 0x0006,


        REQUEST_CLOSE_NETWORKSHARE = 0x0007,

        REPLY_CLOSE_NETWORKSHARE = 0x0008,


        REQUEST_QUERY = 0x0009,

        REPLY_QUERY = 0x000A,

        NOTIFY = 0x000B,

        REQUEST_ENABLE_NETSHARE = 0x000C,

        REPLY_ENABLE_NETSHARE = 0x000D,


        REQUEST_DISABLE_NETSHARE = 0x000E,

        REPLY_DISABLE_NETSHARE = 0x000F,

        REQUEST_PING = 0x0010,

        REPLY_PING = 0x0011,

        REPLY_ENABLE_HOTDATA = 0x0012,

        CANCEL_CONNECT = 0x0013,


        REPLY_HOTDATA_CLOSE = 0x0014

    }

    /// <summary>
    /// The lynx replies as ChannelHelper dispatches them: each value is the MessageType it handles.
    /// </summary>
    internal enum MessageCmdWord
    {
        OpenFileShare = MessageType.REPLY_OPEN,
        CloseFileShare = MessageType.REPLY_CLOSE,
        OpenHotSpot = MessageType.REPLY_OPEN_NETWORKSHARE,
        CloseHotSpot = MessageType.REPLY_CLOSE_NETWORKSHARE,
        PingWifi = MessageType.REPLY_PING,
        EnableHotData = MessageType.REPLY_ENABLE_HOTDATA,
        HotDataStatuChange = MessageType.CANCEL_CONNECT,
        OpenedHotData = MessageType.REPLY_HOTDATA_CLOSE
    }

    /// <summary>
    /// Values of Message.notifyid.
    /// </summary>
    internal static class NotifyType
    {
        public const int DATA_STOPPED = 1;
        public const int DATA_STARTED = 2;
        public const int TUNNEL_BROKEN = 3;
        public const int REQUEST_FILE_LIST = 4;
    }

    /// <summary>
    /// Enable/disable pairs for network and file sharing. 0 means no notification code.
    /// </summary>
    enum NotifyCode
    {
        NONE = 0x0000,
        ENABLE_NETWORKSHARE = 0x0001,
        DISABLE_NETWORKSHARE = 0x0002,
        ENABLE_FILESHARE = 0x0003,
        DISABLE_FILESHARE = 0x0004
    }

    /// <summary>
    /// 1001 to 1007 report internet and hotspot outcomes. Values from 100000 are general response
    /// codes, starting with 100000 for success.
    /// </summary>
    public enum LYNX_RET_CODE
    {
        ERROR_CODE_NUMBER_CANCELED = 1001,

        ERROR_CODE_NUMBER_DISCONNECTED = 1002,


        /// <summary>
        /// the internet is establish.wifi hotspot is ok.
        /// </summary>
        SUCESS_INTERNET_ENABLED = 1003,


        ERROR_INTERNET_CONNECTING_FAILED = 1004,

        ERROR_INTERNET_OPERATION_FAILED = 1005,

        ERROR_INTERNET_INTERRUPT_FAILED = 1006,

        ERROR_TRAFFIC_STATISTIC_FAILED = 1007,

        /// <summary>
        /// Response everything is ok.
        /// </summary>
        SUCESS_CODE_NUMBER_OK = 100000,
        /// <summary>
        /// Unknown error.
        /// </summary>
        ERROR_CODE_NUMBER_UNKNOW = 100001,
        /// <summary>
        /// The request is not supported by the software.
        /// </summary>
        ERROR_CODE_NUMBER_REQUEST_UNSUPPORT = 100002,
        /// <summary>
        /// You got no permission to do this request.
        /// </summary>
        ERROR_CODE_NUMBER_NO_PERMISSION = 100003,
        /// <summary>
        /// System is busy.
        /// </summary>
        ERROR_CODE_NUMBER_SYSTEM_BUSY = 100004,
        /// <summary>
        /// Request format is wrong.
        /// </summary>
        ERROR_CODE_NUMBER_REQUEST_FORMAT_ERROR = 100005,
        /// <summary>
        /// Request parms are wrong.
        /// </summary>
        ERROR_CODE_NUMBER_REQUEST_PARAMETER_ERROR = 100006,
        ERROR_CODE_NUMBER_SYSTEM_MEMORY_INADEQUATE = 100007,
        /// <summary>
        /// 应答返回超时
        /// </summary>
        ERROR_CODE_NUMBER_RESPONSE_TIMEOUT = 100008,
        ERROR_CODE_NUMBER_FILESHARE_FORBIDDEN = 100010,
        ERROR_CODE_NUMBER_ALL_FUNCTION_FORBIDDEN = 100011,

        // The app's names for these codes: the phone refusing the link or file sharing, an operation's general failure, and the
        // route service failing to switch the internet on (operation) or to connect/switch it off (connect).
        OK = SUCESS_CODE_NUMBER_OK, LYNX_ERR_NEGO_DEV_REFUSED = ERROR_CODE_NUMBER_ALL_FUNCTION_FORBIDDEN, LYNX_ERR_USER_NOT_AUTH = ERROR_CODE_NUMBER_FILESHARE_FORBIDDEN,
        LYNX_ERR_OPENCONTROLCHANNEL = ERROR_CODE_NUMBER_UNKNOW, LYNX_ERR_OPENNETSHARE_FAILED = ERROR_CODE_NUMBER_UNKNOW,
        LYNX_ERR_NO_INTERNET = ERROR_INTERNET_OPERATION_FAILED, ERROR_CANADA_OPERATION_SERVICE = ERROR_INTERNET_OPERATION_FAILED,
        LYNX_ERR_SERIVCE_NOT_AVAILD = ERROR_INTERNET_CONNECTING_FAILED, ERROR_CANADA_CONNECT_SERVICE_2 = ERROR_INTERNET_CONNECTING_FAILED
    }

}
