/*
 * A background thread reads MTP containers from a stream and dispatches each by type to
 * MtpTransaction. Data payloads go in chunks to OnData, responses to OnResponse, and events to
 * OnEvent. Run starts the thread, and Stop sets a flag that is checked only between containers.
 * BeginOperation and EndOperation set whether data and responses are passed on. When the loop ends
 * without Stop, the ConnectionNotifier subscribers are told the connection is Disconnected.
 */
using System;
using System.IO;
using System.Threading;
using CoffeeShare.Common;

namespace BelsaNex.Mtp
{
    /// <summary>
    /// The reader thread of a connection: reads each container (decrypting when asked) and hands
    /// it to the transaction. Data and responses are taken only between BeginOperation and
    /// EndOperation; events always. When the stream ends or fails without Stop, Disconnected is
    /// raised on a pool thread, since its handlers close the connection and wait for this thread.
    /// </summary>
    class MtpReceiver
    {
        /// <summary>
        /// A data phase longer than this arrives in several OnData calls. For 150000 payload bytes,
        /// done goes 65536, 131072, then 150000.
        /// </summary>
        private const int CHUNK = 64 * 1024;

        private Thread mThread;
        /// <summary>
        /// The flags are volatile because other threads set them while the receiver thread reads
        /// them.
        /// </summary>
        private volatile bool mStopped;
        private volatile bool mInOperation;

        public event EventHandler<ConnectionEventArgs> ConnectionNotifier;

        public void Run(Stream input, MtpTransaction transaction, bool encrypted)
        {
            // The flag is cleared so that Run works again after a Stop, and each Run gets a fresh
            // decryptor.
            mStopped = false;
            MtpSecurity.Cipher cipher = encrypted ? MtpSecurity.Decryptor() : null;
            mThread = new Thread(() => Receive(input, transaction, cipher)) { IsBackground = true, Name = "MtpReceiver" };
            mThread.Start();
        }

        public void Stop()
        {
            mStopped = true;
        }

        public void WaitExit()
        {
            Thread t = mThread;
            // Skipping the current thread avoids a self-join, and the join gives up after 5000 ms.
            if (t != null && t != Thread.CurrentThread)
                t.Join(5000);
        }

        public void BeginOperation()
        {
            mInOperation = true;
        }

        public void EndOperation()
        {
            mInOperation = false;
        }

        private void Receive(Stream input, MtpTransaction transaction, MtpSecurity.Cipher cipher)
        {
            byte[] header = new byte[MtpCdec.HEADER_SIZE];
            byte[] buf = new byte[CHUNK];
            try
            {
                // A clean end of stream between containers ends the loop without an exception.
                while (!mStopped && ReadFully(input, header, header.Length, cipher, true))
                {
                    uint length, tid;
                    ushort type, code;
                    MtpCdec.DecodeHeader(header, out length, out type, out code, out tid);
                    // DecodeHeader throws on a length below 12, so this subtraction cannot
                    // underflow.
                    ulong count = length - (ulong)MtpCdec.HEADER_SIZE, done = 0;
                    if (type == MtpCdec.TYPE_DATA)
                    {
                        // Because this is a do-while, an empty data container still makes one
                        // OnData call with done = count = 0, so receivers see the data phase
                        // complete.
                        do
                        {
                            int n = (int)Math.Min(CHUNK, count - done);
                            ReadFully(input, buf, n, cipher, false);
                            done += (ulong)n;
                            // Outside an operation the bytes are still read, which keeps the
                            // stream aligned on the next header, but they are dropped.
                            if (mInOperation)
                                transaction.OnData(tid, buf, n, done, count);
                        }
                        while (done < count);
                        continue;
                    }
                    // DecodeParameters pads responses to 5 parameters and events to 3. Any other
                    // container type is read in full and then ignored.
                    byte[] payload = new byte[count];
                    ReadFully(input, payload, payload.Length, cipher, false);
                    if (type == MtpCdec.TYPE_RESPONSE && mInOperation)
                        transaction.OnResponse(new MtpResponse { Code = code, TransactionID = tid, Parameters = MtpCdec.DecodeParameters(payload, 5) });
                    else if (type == MtpCdec.TYPE_EVENT)
                        transaction.OnEvent(new MtpEvent { Code = code, TransactionID = tid, Parameters = MtpCdec.DecodeParameters(payload, 3) });
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("MtpReceiver:Receive", e.Message);
            }
            // This runs after a failure or a clean end but not after Stop. It is queued because
            // the handlers may wait for this thread.
            if (!mStopped)
                ThreadPool.QueueUserWorkItem(_ => ConnectionNotifier?.Invoke(this, new ConnectionEventArgs(ConnectionState.Disconnected)));
        }

        /// <summary>Reads count bytes; false at a clean end before the first byte when atStart, else throws.</summary>
        private static bool ReadFully(Stream input, byte[] buf, int count, MtpSecurity.Cipher cipher, bool atStart)
        {
            int got = 0;
            while (got < count)
            {
                int n = input.Read(buf, got, count - got);
                if (n <= 0)
                {
                    if (atStart && got == 0)
                        return false;
                    throw new EndOfStreamException("MTP container truncated");
                }
                got += n;
            }
            // The decryptor runs once, over the whole buffer after it fills, so it sees bytes in
            // stream order, header before payload.
            cipher?.Transform(buf, 0, count);
            return true;
        }
    }
}
