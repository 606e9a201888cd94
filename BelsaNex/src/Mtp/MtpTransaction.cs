using System;
using System.Threading;
using CoffeeShare.Common;

namespace BelsaNex.Mtp
{
    /// <summary>
    /// One MTP transaction at a time: sends the command (and the data phase of a send), then takes
    /// from MtpReceiver the data, response and event containers. Containers of any other
    /// transaction id, e.g. the rest of a cancelled one, are dropped.
    /// </summary>
    class MtpTransaction
    {
        private const int CHUNK = 64 * 1024;

        private readonly IMtpCommunication mComm;
        private IDataReceiver mReceiver;
        private uint mTransactionID;
        private bool mActive;
        private MtpSecurity.Cipher mCipher;

        public MtpTransaction(IMtpCommunication comm)
        {
            mComm = comm;
        }

        /// <summary>Set at each connect: a new encrypt keystream, or none.</summary>
        public bool Encrypted
        {
            set { mCipher = value ? MtpSecurity.Encryptor() : null; }
        }

        /// <summary>The response of the last transaction; Code 0 when none came.</summary>
        public MtpResponse Response { get; private set; } = new MtpResponse();

        /// <summary>Encrypts outgoing bytes in place when the connection is encrypted.</summary>
        public void Encrypt(byte[] data, int offset, int length)
        {
            mCipher?.Transform(data, offset, length);
        }

        /// <summary>
        /// Sends the command and, with sender, one data container of 12 + GetLength() bytes
        /// (0xFFFFFFFF above 4 GB). The data container is sent whole under the send lock, so an
        /// event cannot split it; if the reader ends early or token is cancelled, the rest is
        /// zero-filled to keep the stream framed and false is returned.
        /// </summary>
        public bool Request(MtpOperation o, IDataReceiver receiver, IDataReader sender, CancellationToken token)
        {
            lock (this)
            {
                mReceiver = receiver;
                mTransactionID = o.TransactionID;
                mActive = true;
                Response = new MtpResponse();
            }
            byte[] command = MtpCdec.EncodeOperation(o);
            if (!mComm.Send(command, 0, command.Length))
                return false;
            return sender == null || SendData(o, sender, token);
        }

        private bool SendData(MtpOperation o, IDataReader sender, CancellationToken token)
        {
            ulong total = sender.GetLength(), sent = 0;
            bool whole = true;
            byte[] buf = new byte[CHUNK];
            lock (mComm)
            {
                byte[] header = MtpCdec.EncodeHeader((uint)Math.Min(uint.MaxValue, total + MtpCdec.HEADER_SIZE), MtpCdec.TYPE_DATA, o.Code, o.TransactionID);
                if (!mComm.Send(header, 0, header.Length))
                    return false;
                while (sent < total)
                {
                    int n = (int)Math.Min(CHUNK, total - sent);
                    int read = whole && !token.IsCancellationRequested ? sender.Read(buf, 0, n) : 0;
                    if (read <= 0)
                    {
                        whole = false;
                        Array.Clear(buf, 0, n);
                    }
                    else
                    {
                        n = read;
                    }
                    if (!mComm.Send(buf, 0, n))
                        return false;
                    sent += (ulong)n;
                    if (whole)
                        sender.OnDataReaded(new DataProgress { Length = n, Transfered = sent, Count = total });
                }
            }
            if (total == 0)
                sender.OnDataReaded(new DataProgress());
            return whole;
        }

        /// <summary>A chunk of a data container; transfered counts the payload so far, count is its length.</summary>
        public void OnData(uint transactionID, byte[] data, int length, ulong transfered, ulong count)
        {
            IDataReceiver receiver;
            lock (this)
            {
                if (!mActive || transactionID != mTransactionID)
                    return;
                receiver = mReceiver;
            }
            DataProgress progress = new DataProgress { Data = data, Length = length, Transfered = transfered, Count = count };
            receiver?.OnDataReceived(progress);
            mComm.OnDataReceived(progress);
        }

        public void OnResponse(MtpResponse response)
        {
            lock (this)
            {
                if (!mActive || response.TransactionID != mTransactionID)
                    return;
                Response = response;
                mActive = false;
                mReceiver = null;
            }
            mComm.OnResponseReceived(response);
        }

        public void OnEvent(MtpEvent evt)
        {
            mComm.OnEventReceived(evt);
        }

        /// <summary>Forgets the running transaction; its late containers are dropped.</summary>
        public void CancelTransaction()
        {
            lock (this)
            {
                mActive = false;
                mReceiver = null;
            }
        }
    }
}
