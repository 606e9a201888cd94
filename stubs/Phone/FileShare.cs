// Stand-in for the phone (a device): file share on/off, which starts and stops its MTP side (MtpSide) for --folder.
using System;
using com.galvorio.lynx.service.fileshare;

namespace Phone
{
    internal static class FileShare
    {
        private static readonly Random sRandom = new Random();
        private static MtpSide sMtp;

        /// <summary>
        /// The file-share reply's info: address, ports, session id, and a fresh 16-byte key in Base64 when
        /// encryption was asked.
        /// </summary>
        internal static FileShareInfo Start(bool encrypt)
        {
            byte[] key = new byte[16];
            sRandom.NextBytes(key);
            uint sessionId = (uint)sRandom.Next(1, int.MaxValue);
            Stop();
            sMtp = new MtpSide(Program.Option("folder", Environment.CurrentDirectory), sessionId, encrypt ? key : null);
            string port = sMtp.Port.ToString();
            return new FileShareInfo(port, Program.Option("ip", "127.0.0.1"), sessionId.ToString(), encrypt ? Convert.ToBase64String(key) : "") { mPort1 = port, mFileTransPort = port };
        }

        internal static void Stop()
        {
            sMtp?.Stop();
            sMtp = null;
        }
    }
}
