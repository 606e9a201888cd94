/*
 * Opens a Bluetooth socket to a device's control service, given the device's MAC as a string, and
 * wraps the connected BluetoothClient in a CommandChannel. The client and the channel are the
 * connector's only state until close releases them. connect discards any earlier client first, so
 * one instance holds at most one link. After a socket failure, the native error code is kept in
 * LastErrorCode.
 */
using System;
using com.galvorio.lynx.adapter.api;
using InTheHand.Net.Sockets;
using InTheHand.Net;
using System.Runtime.CompilerServices;

namespace ContralChannelLibrary
{
    class CommandConnector : IBluetoothConnector
    {
        /// <summary>
        /// Zero after a successful connect and the socket's native error after a SocketException.
        /// Other failures, including an address that does not parse, leave the previous value in
        /// place.
        /// </summary>
        public int LastErrorCode { private set; get; }

        private ICommandChannel mChannel;
        private BluetoothClient mClient;

        public CommandConnector()
        {
        }

        /// <summary>
        /// Maps a few socket error codes to readable text for the log. Every branch overwrites the
        /// initial text, so a code that is not listed returns null, and the concatenation in the
        /// log then shows nothing for it.
        /// </summary>
        string GetErrorMessage(int error)
        {
            string message = "unknow error";
            switch (error)
            {
                case 10048:
                    message = "There is an existing connection to the remote Service";
                    break;
                case 10049:
                    message = "Service not running on remote device";
                    break;
                case 10064:
                    message = "Service not using RFCOMM (huh!!!)";
                    break;
                case 10013:
                    message = "Authentication required";
                    break;
                case 10060:
                    message = "Timed-out";
                    break;
                default:
                    message = null;
                    break;
            }
            return message;
        }

        #region IBluetoothConnector Methods
        /// <summary>
        /// Returns the new channel, or null when the address does not parse or connecting throws.
        /// The finally log runs on every path, including the early return at the address check.
        /// </summary>
        public ICommandChannel connect(string macDevice)
        {
            mChannel = null;
            try
            {
                // Closes the previous client before replacing it, so repeated connects do not
                // leave earlier sockets open.
                mClient?.Close();
                mClient = new BluetoothClient();

                BluetoothAddress ba = null;
                if (!BluetoothAddress.TryParse(macDevice, out ba))
                {
                    return null;
                }
                Log.Instance().Info("CommandConnector:connect", "start connect to: " + macDevice);
                // Blocks until the link is up or throws. The endpoint combines the parsed address
                // with the service UUID that Scanner exposes.
                mClient.Connect(new BluetoothEndPoint(ba, Scanner.RalteroControlServiceUuid));
                LastErrorCode = 0;
                mChannel = new CommandChannel(mClient);
            }
            catch (System.Net.Sockets.SocketException scokex)
            {
                // The log shows ErrorCode and its text, while LastErrorCode keeps NativeErrorCode.
                Log.Instance().Error("CommandConnector:connect", "socket error: " + scokex.ErrorCode + " -- " + GetErrorMessage(scokex.ErrorCode) + " -- " + scokex.Message);
                LastErrorCode = scokex.NativeErrorCode;
                mChannel = null;
            }
            catch (Exception ex)
            {
                Log.Instance().Error("CommandConnector:connect", ex.Message);
                mChannel = null;
            }
            finally
            {
                Log.Instance().Info("CommandConnector:connect", "end connect to: " + macDevice);
            }
            return mChannel;
        }

        /// <summary>
        /// Closes the channel before its client. The finally clears both fields even when a close
        /// throws, so the next connect starts with no state.
        /// </summary>
        public void close()
        {
            try
            {
                if (null != mChannel)
                {
                    mChannel.close();
                }
                if (null != mClient)
                {
                    mClient.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Instance().Error("CommandConnector:close", ex.Message);
            }
            finally
            {
                mChannel = null;
                mClient = null;
            }
        }
        #endregion
    }
}
