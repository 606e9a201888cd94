/*
 * Wraps a connected Bluetooth client as an ICommandChannel. The constructor takes the client's
 * stream, receive and send do blocking reads and whole-buffer writes on it, and close releases
 * both. Failures are logged and returned as Constants.INVALID_READWRITE instead of being thrown.
 * After close, the getters return empty strings and I/O returns that code.
 */
using System;
using com.galvorio.lynx.adapter.api;
using System.IO;

namespace ContralChannelLibrary
{
    using InTheHand.Net.Sockets;

    internal class CommandChannel : ICommandChannel
    {
        private BluetoothClient mDevice;
        private Stream mStream;

        /// <summary>
        /// GetStream is called at once, so the client must already be non-null and connected. The
        /// null checks in the other members only matter after close has cleared the fields.
        /// </summary>
        public CommandChannel(BluetoothClient device)
        {
            mDevice = device;
            mStream = device.GetStream();
        }

        public string getMacString()
        {
            if (mDevice != null)
            {
                return mDevice.RemoteEndPoint.Address.ToString();
            }
            else
            {
                return "";
            }
        }

        public string getName()
        {
            if (mDevice != null)
            {
                return mDevice.RemoteMachineName;
            }
            else
            {
                return "";
            }
        }

        public int getType()
        {
            return 1;
        }

        /// <summary>
        /// The finally block nulls both fields even when Close or Dispose throws, so a second close
        /// only logs and does nothing else.
        /// </summary>
        public void close()
        {
            try
            {
                Log.Instance().Debug("CommandChannel:close", "close start");
                if (mStream != null)
                    mStream.Close();

                if (mDevice != null)
                {
                    mDevice.Dispose();
                }
            }
            catch (Exception e)
            {
                Log.Instance().Error("CommandChannel:close", e.Message);
            }
            finally
            {
                Log.Instance().Debug("CommandChannel:close", "close end");
                mStream = null;
                mDevice = null;
            }
        }

        /// <summary>
        /// Returns the count from a single Stream.Read, which may be smaller than the buffer. A
        /// result of 0 means the stream has ended, which is distinct from the error code.
        /// </summary>
        public int receive(byte[] buffer)
        {
            if (buffer == null || buffer.Length < 1)
            {
                return Constants.INVALID_READWRITE;
            }

            try
            {
                if (mStream == null)
                    return Constants.INVALID_READWRITE;
                return mStream.Read(buffer, 0, buffer.Length);
            }
            catch (Exception e)
            {
                Log.Instance().Error("CommandChannel:receive", e.Message);
                return Constants.INVALID_READWRITE;
            }
        }

        /// <summary>
        /// The whole buffer is written and flushed. Success returns 0, not the number of bytes
        /// sent.
        /// </summary>
        public int send(byte[] buffer)
        {
            try
            {
                if (buffer == null || buffer.Length < 1 || mStream == null)
                {
                    return Constants.INVALID_READWRITE;
                }

                mStream.Write(buffer, 0, buffer.Length);
                mStream.Flush();

                return 0;
            }
            catch (Exception e)
            {
                Log.Instance().Error("CommandChannel:send", e.Message);
                return Constants.INVALID_READWRITE;
            }
        }
    }
   
}
