// Stand-in for the phone (a device): file share on/off, which opens and closes its MTP session.
using System;
using com.galvorio.lynx.service.fileshare;

namespace Phone
{
    internal static class FileShare
    {
        private static readonly Random sRandom = new Random();

        /// <summary>
        /// The file-share reply's info: address, ports, session id, and a fresh 16-byte key in Base64 when
        /// encryption was asked.
        /// </summary>
        internal static FileShareInfo Start(bool encrypt)
        {
            byte[] key = new byte[16];
            sRandom.NextBytes(key);
            string sessionId = ((uint)sRandom.Next(1, int.MaxValue)).ToString();
            return new FileShareInfo("0", Program.Option("ip", "127.0.0.1"), sessionId, encrypt ? Convert.ToBase64String(key) : "") { mPort1 = "0", mFileTransPort = "0" };
        }

        internal static void Stop()
        {
        }
    }
}
