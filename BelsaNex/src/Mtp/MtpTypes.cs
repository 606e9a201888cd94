/*
 * Data shapes and callback contracts for MTP traffic: operations, responses and events carry a
 * code, a transaction id and a fixed parameter array, and MtpTransaction drives an
 * IMtpCommunication with them. IFileChanged reports object changes by raw handles, while
 * MtpSession only tracks an open flag locally.
 */
using CoffeeShare.Common;

namespace BelsaNex.Mtp
{
    /// <summary>Object changes the phone reports by event (0x4002 added, 0x4003 removed).</summary>
    interface IFileChanged
    {
        void OnFileAdded(uint handle, uint parent, uint category, uint storageID);

        void OnFileDeleted(uint handle);
    }

    /// <summary>What MtpTransaction drives: the byte sink and the end/live signals.</summary>
    interface IMtpCommunication
    {
        bool Send(byte[] data, int offset, int length);

        void OnDataReceived(DataProgress progress);

        void OnResponseReceived(MtpResponse response);

        void OnEventReceived(MtpEvent evt);
    }

    enum MtpFileType : ushort
    {
        FOLDER = 0x3001
    }

    class MtpOperation
    {
        private static int sLastTransactionID;

        public ushort Code;
        public uint SessionID;
        /// <summary>
        /// Each new operation takes the next id from one static counter by atomic increment, so
        /// operations built on different threads get distinct ids; the first is 1, and after
        /// int.MaxValue the int wraps to int.MinValue, which casts to 0x80000000.
        /// </summary>
        public uint TransactionID = (uint)System.Threading.Interlocked.Increment(ref sLastTransactionID);
        /// <summary>
        /// Five parameter slots; any slot not set stays 0.
        /// </summary>
        public uint[] Parameters = new uint[5];
    }

    /// <summary>Code 0 means no response was received.</summary>
    class MtpResponse
    {
        public ushort Code;
        public uint TransactionID;
        public uint[] Parameters = new uint[5];
    }

    class MtpEvent
    {
        public ushort Code;
        public uint SessionID;
        public uint TransactionID;
        /// <summary>
        /// Events have three parameter slots, not five.
        /// </summary>
        public uint[] Parameters = new uint[3];
    }

    class MtpSession
    {
        public uint SessionID { get; set; }

        /// <summary>
        /// Open and Close only flip this flag; neither sends anything.
        /// </summary>
        public bool Opened { get; private set; }

        public void Open()
        {
            Opened = true;
        }

        public void Close()
        {
            Opened = false;
        }
    }

    class MtpProperty
    {
        public uint ObjectHandle;
        public ushort ProperyCode;
        public ushort DataType;
        public object PropertyValue;
    }
}
