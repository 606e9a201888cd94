using System;
using System.Collections.Generic;
using System.IO;
using com.galvorio.lynx.adapter.api;
using Util.Log;

namespace com.galvorio.lynx.connection
{
	/// <summary>
	/// Carries lynx messages between the registered receivers and the channels of the connected devices. On
	/// the stream each message is framed by its length as 4 bytes, big-endian.
	/// </summary>
	public sealed class CommandRouter
	{
		private const string TAG = "LynxCommandRouter";

		public static CommandRouter Instance { get; } = new CommandRouter();

		private readonly List<IDataReceiver> mReceivers = new List<IDataReceiver>();

		private readonly Dictionary<HwDevice, ICommandChannel> mChannels = new Dictionary<HwDevice, ICommandChannel>();

		public void registerCommandReceiverObserver(IDataReceiver receiver)
		{
			lock (mReceivers)
			{
				mReceivers.Add(receiver);
			}
		}

		/// <returns> 0 when the message was written, -1 for an unknown device or a failed write. </returns>
		public int send(HwDevice remotDevice, byte[] buffer)
		{
			ICommandChannel channel = null;
			lock (mChannels)
			{
				if (remotDevice == null || buffer == null || !mChannels.TryGetValue(remotDevice, out channel))
				{
					return -1;
				}
			}
			byte[] frame = new byte[4 + buffer.Length];
			frame[0] = (byte)(buffer.Length >> 24);
			frame[1] = (byte)(buffer.Length >> 16);
			frame[2] = (byte)(buffer.Length >> 8);
			frame[3] = (byte)buffer.Length;
			Array.Copy(buffer, 0, frame, 4, buffer.Length);
			lock (channel)
			{
				return channel.send(frame) == 0 ? 0 : -1;
			}
		}

		internal void attach(HwDevice remotDevice, ICommandChannel channel)
		{
			lock (mChannels)
			{
				mChannels[remotDevice] = channel;
			}
		}

		internal void detach(HwDevice remotDevice)
		{
			lock (mChannels)
			{
				mChannels.Remove(remotDevice);
			}
		}

		/// <summary>
		/// Reads the channel until the remote closes it or it fails, and hands each message to every receiver.
		/// </summary>
		internal void pump(HwDevice remotDevice, ICommandChannel channel)
		{
			byte[] buffer = new byte[4096];
			MemoryStream pending = new MemoryStream();
			int count;
			while ((count = channel.receive(buffer)) > 0)
			{
				pending.Write(buffer, 0, count);
				byte[] data = pending.ToArray();
				int offset = 0;
				while (data.Length - offset >= 4)
				{
					int length = (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
					if (data.Length - offset - 4 < length)
					{
						break;
					}
					byte[] message = new byte[length];
					Array.Copy(data, offset + 4, message, 0, length);
					offset += 4 + length;
					deliver(remotDevice, message);
				}
				pending = new MemoryStream();
				pending.Write(data, offset, data.Length - offset);
			}
		}

		internal void deliver(HwDevice remotDevice, byte[] message)
		{
			IDataReceiver[] receivers;
			lock (mReceivers)
			{
				receivers = mReceivers.ToArray();
			}
			foreach (IDataReceiver receiver in receivers)
			{
				try
				{
					receiver.receive(remotDevice, message.Length, message);
				}
				catch (Exception e)
				{
					Log.e(TAG, "receiver failed: " + e.Message);
				}
			}
		}
	}
}
