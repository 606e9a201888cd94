/*
 * Runs MTP request and response transactions over an MtpChannel, one at a time. A connect method
 * opens the channel, caches its streams and starts MtpReceiver on the input stream with the
 * transaction. After that, Request serializes callers through SimpleMonitor, sends the operation
 * through MtpTransaction and blocks in WaitDone until a response is signalled. OnDataReceived and
 * OnResponseReceived only set two ManualResetEventSlim signals. The end signal finishes the wait,
 * and the live signal extends it by another DONE_TIME_OUT window while data keeps coming. Send
 * encrypts and writes under a lock on this object, and Disconnect tears down the receiver and
 * channel and sets the end signal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using CoffeeShare.Common;
using System.Threading;
using System.Threading.Tasks;

namespace BelsaNex.Mtp
{
    class MtpCommunication : IMtpCommunication, IDisposable
    {
        /// <summary>
        /// Set by OnResponseReceived and by Disconnect to end WaitDone; cleared at the start of
        /// each Request and again when WaitDone exits.
        /// </summary>
        private ManualResetEventSlim mTransactionEndSignal = new ManualResetEventSlim(false);
        /// <summary>
        /// Set by OnDataReceived; WaitDone checks it after each timeout and clears it, so it means
        /// data arrived during the last window.
        /// </summary>
        private ManualResetEventSlim mTransactionLiveSignal = new ManualResetEventSlim(false);

        private MtpTransaction mTransaction;
        private MtpChannel mChannel;
        private Stream mOutputStream;
        private Stream mInputStream;
        private MtpReceiver mReceiver;
        /// <summary>
        /// Taken from the channel's connect result and cleared by Disconnect. While it is set, a
        /// connect call returns true at once without touching the channel, and while it is false,
        /// Request refuses to run.
        /// </summary>
        private bool bConnected;
        /// <summary>
        /// Replaced on every connect call that gets past the bConnected check, including ones that
        /// then fail; Request uses it to admit one caller at a time.
        /// </summary>
        private SimpleMonitor mMonitor;
        private IFileChanged mFileChangedHandler;

        /// <summary>
        /// Milliseconds WaitDone waits for a response in one window; a transfer may take longer as
        /// long as data arrives in every window.
        /// </summary>
        private int DONE_TIME_OUT = 30000;
        /// <summary>
        /// Milliseconds Request waits to enter the monitor before giving up with an empty response.
        /// </summary>
        private int LIVE_TIME_OUT = 5000;

        /// <summary>
        /// The channel, transaction and receiver are created once here, and every later connect
        /// reuses these same instances.
        /// </summary>
        public MtpCommunication(IFileChanged handler)
        {
            mChannel = new MtpChannel();
            mTransaction = new MtpTransaction(this);
            mReceiver = new MtpReceiver();
            this.mFileChangedHandler = handler;
        }

        /// <summary>
        /// Returns true at once if already connected. On success it caches the channel's streams,
        /// tells the transaction whether encryption is on and starts the receiver; on failure it
        /// clears the cached streams. Exceptions are logged and reported as false.
        /// </summary>
        public async Task<bool> ConnectNew(string hostname, List<int> ports, bool bEncrypt, CancellationToken token)
        {
            try
            {
                Common.Logger.Instance.Error("MtpCommunication:Connect", "connect start");

                if (this.bConnected)
                    return true;

                this.mMonitor = new SimpleMonitor();

                //---统计连接时间
                int beg = Environment.TickCount;
                this.bConnected = await this.mChannel.ConnectNew(hostname, ports, bEncrypt, token);
                // Environment.TickCount counts milliseconds and wraps, but the int subtraction
                // still gives the right interval across a wrap.
                int end = Environment.TickCount - beg;

                Logger.Instance.Info("建立连接时间ms：", end.ToString()); 

                if (this.bConnected)
                {
                    // The streams are read only after a successful connect, because on an
                    // unconnected client GetStream throws; the receiver then reads from the same
                    // stream that Send writes to.
                    this.mOutputStream = mChannel.OutputStream;
                    this.mInputStream = mChannel.InputStream;
                    this.mTransaction.Encrypted = bEncrypt;
                    this.mReceiver.Run(this.mInputStream, this.mTransaction, bEncrypt);
                    return true;
                }
                else
                {
                    this.mInputStream = null;
                    this.mOutputStream = null;
                    return false;
                }
            }
            catch (System.Exception e)
            {
                Common.Logger.Instance.Error("MtpCommunication:Connect", e.Message);
                return false;
            }
            finally
            {
                Common.Logger.Instance.Error("MtpCommunication:Connect", "connect end");
            }
        }

        /// <summary>
        /// Follows the same sequence as ConnectNew, except that the channel needs an IP literal and
        /// a single numeric port and binds to a matching local address; no connection time is
        /// logged.
        /// </summary>
        public async Task<bool> Connect(string hostname, string servicename, bool bEncrypt, CancellationToken token)
        {
            try
            {
                Common.Logger.Instance.Error("MtpCommunication:Connect", "connect start");

                if (this.bConnected)
                    return true;

                this.mMonitor = new SimpleMonitor();

                this.bConnected = await this.mChannel.Connect(hostname, servicename, bEncrypt, token);

                if (this.bConnected)
                {
                    this.mOutputStream = mChannel.OutputStream;
                    this.mInputStream = mChannel.InputStream;
                    this.mTransaction.Encrypted = bEncrypt;
                    this.mReceiver.Run(this.mInputStream, this.mTransaction, bEncrypt);
                    return true;
                }
                else
                {
                    this.mInputStream = null;
                    this.mOutputStream = null;
                    return false;
                }
            }
            catch (System.Exception e)
            {
                Common.Logger.Instance.Error("MtpCommunication:Connect", e.Message);
                return false;
            }
            finally
            {
                Common.Logger.Instance.Error("MtpCommunication:Connect", "connect end");
            }
        }

        /// <summary>
        /// Stops the receiver, closes the channel, cancels the pending transaction and waits for
        /// the receiver to exit, and only then clears the connected flag and streams and disposes
        /// the monitor. An exception skips the steps after it and is only logged. The finally block
        /// sets the end signal either way, so a Request blocked in WaitDone returns instead of
        /// waiting out its window.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                this.mReceiver.Stop();
                mChannel.Disconnect();
                this.mTransaction.CancelTransaction();
                this.mReceiver.WaitExit();
                this.bConnected = false;
                this.mInputStream = null;
                this.mOutputStream = null;
                if (this.mMonitor != null)
                    this.mMonitor.Dispose();
            }
            catch (System.Exception e)
            {
                Common.Logger.Instance.Error("MtpCommunication:Disconnect", e.Message);
            }
            finally
            { 
                SetSignal(this.mTransactionEndSignal);
            }
        }

        /// <summary>
        /// Handlers are attached to the receiver, which is created once, so they stay attached
        /// across Disconnect and later connects.
        /// </summary>
        public void Register(System.EventHandler<Common.ConnectionEventArgs> handler)
        {
            this.mReceiver.ConnectionNotifier += handler;
        }

        public void UnRegister(System.EventHandler<Common.ConnectionEventArgs> handler)
        {
            this.mReceiver.ConnectionNotifier -= handler;
        }

        /// <summary>
        /// 执行一次MTP事务请求
        /// </summary>
        /// <param name="o">
        /// 描述一个MTP操作请求
        /// </param>
        /// <param name="receiver">
        /// 如果是获取数据的操作，receiver参数包含数据接收回调方法
        /// </param>
        /// <param name="sender">
        /// 如果是发送数据的操作，sender参数包含数据发送回调方法
        /// </param>
        /// <returns>
        /// 返回响应对象
        /// </returns>
	    public MtpResponse Request(MtpOperation o, IDataReceiver receiver, IDataReader sender, System.Threading.CancellationToken token)
        {
            //对请求进行同步
            if (!mMonitor.Enter(this.LIVE_TIME_OUT,token))
            {
                // Enter did not succeed within LIVE_TIME_OUT or with the token, so the caller gets
                // an empty MtpResponse without the transaction being touched.
                Common.Logger.Instance.Error("MtpCommunication:Request", "can't enter: " + o.TransactionID);
                return new MtpResponse();
            }

            //检查是否异常关闭
            if (!this.bConnected)
            {
                Common.Logger.Instance.Error("MtpCommunication:Request", "communication disconnected");
                // The monitor is released here because this return comes before the try whose
                // finally would release it.
                mMonitor.Exit();
                return new MtpResponse();
            }

            Common.Logger.Instance.Debug("MtpCommunication:Request", "enter: " + o.TransactionID);

            // Every return inside the try, including the early one when the transaction refuses
            // the request, goes through the finally, which ends the receiver operation and exits
            // the monitor.
            try
            {
                //重置时间检测生存信号
                ResetSignal(this.mTransactionEndSignal);

                //检查
                if (this.mTransactionEndSignal.IsSet)
                {
                    // The end signal was cleared just above, so a set signal here means Set ran
                    // between the reset and this check; it is only logged.
                    Common.Logger.Instance.Error("MtpCommunication:BeforeRequest", "mTransactionEndSignal is set");
                }

                //开启接收线程
                this.mReceiver.BeginOperation();

                //向设备发送请求
                if (!this.mTransaction.Request(o, receiver, sender, token))
                    return new MtpResponse();

                //等待传输完毕
                WaitDone(token);

                //检查
                if (this.mTransactionEndSignal.IsSet)
                {
                    // WaitDone clears the end signal when it exits, so this is set only if a
                    // signal came after that.
                    Common.Logger.Instance.Error("MtpCommunication:AfterRequest", "mTransactionEndSignal is set");
                }

                // Returned whether WaitDone succeeded or not; after a timeout or cancellation it
                // is whatever the transaction holds at that point.
                return this.mTransaction.Response;
            }
            catch (System.Exception e)
            {
                Common.Logger.Instance.Error("MtpCommunication:Request", e.Message);
                return new MtpResponse();
            }
            finally
            {
                //关闭接收线程
                this.mReceiver.EndOperation();

                // Exit comes after EndOperation, so the next request cannot begin a receiver
                // operation before this one has ended.
                mMonitor.Exit();

                Common.Logger.Instance.Debug("MtpCommunication:Request", "exit: " + o.TransactionID);
            }
        }

        /// <summary>
        /// 撤消事物
        /// </summary>
        private void CancelTransaction()
        {
            // Called by WaitDone on timeout or cancellation; it ends the receiver operation before
            // cancelling the transaction, and Request's finally then calls EndOperation a second
            // time.
            this.mReceiver.EndOperation();
            this.mTransaction.CancelTransaction();
        }

        /// <summary>
        /// 向设备发送一个事件通知
        /// </summary>
        /// <param name="o">
        /// 描述一个事件
        /// </param>
        public void SendEvent(MtpEvent o)
        {
            try
            {
                // A null or empty encoding sends nothing. The result of Send is ignored, and
                // exceptions from encoding are logged.
                byte[] data = MtpCdec.EncodeEvent(o);
                if (data != null && data.Length > 0)
                    Send(data, 0, data.Length);
            }
            catch (System.Exception e)
            {
                Common.Logger.Instance.Error("MtpCommunication:SendEvent", e.Message);
            }
        }

        /// <summary>
        /// 向设备发送数据
        /// </summary>
        /// <param name="data">
        /// 要发送的byte数组
        /// </param>
        /// <param name="offset">
        /// 要发送数据的起始位置
        /// </param>
        /// <param name="length">
        /// 要发送数据的长度
        /// </param>
        public bool Send(byte[] data, int offset, int length)
        {
            try
            {
                // Writes from any caller of Send are serialized by this lock. When there is no
                // output stream nothing is written but true is still returned; false comes only
                // from an exception.
                lock (this)
                {
                    if (this.mOutputStream != null)
                    {
                        // The same range is passed to Encrypt just before it is written and
                        // flushed.
                        this.mTransaction.Encrypt(data, offset, length);
                        this.mOutputStream.Write(data, offset, length);
                        this.mOutputStream.Flush();
                    }
                }
                return true;
            }
            catch (System.Exception e)
            {
                Common.Logger.Instance.Error("MtpCommunication:Send", e.Message);
                return false;
            }
        }

        /// <summary>
        /// 从设备接阿伊收事件通知
        /// </summary>
        public void OnEventReceived(MtpEvent o)
        {
            // Code 0x4002 passes the first three parameters and the transaction id to OnFileAdded,
            // and 0x4003 passes the first parameter to OnFileDeleted. Other codes, or a null
            // handler, are ignored. Parameters must hold at least that many entries.
            if (o.Code == 0x4002 && this.mFileChangedHandler != null)
            {
                this.mFileChangedHandler.OnFileAdded(o.Parameters[0], o.Parameters[1], o.Parameters[2], o.TransactionID);
            }
            else if (o.Code == 0x4003 && this.mFileChangedHandler != null)
            {
                this.mFileChangedHandler.OnFileDeleted(o.Parameters[0]);
            }
        }

        public void OnDataReceived(Common.DataProgress progress)
        {
            // Any chunk of data counts as a sign of life, which WaitDone uses to extend the wait.
            SetSignal(this.mTransactionLiveSignal);
        }

        public void OnResponseReceived(MtpResponse o)
        {
            // The response itself is not read here; Request takes the result from
            // mTransaction.Response.
            SetSignal(this.mTransactionEndSignal);
        }

        /// <summary>
        /// Reset throws ObjectDisposedException once Dispose has run; it is logged here instead of
        /// reaching the caller.
        /// </summary>
        private void ResetSignal(ManualResetEventSlim sig)
        {
            try
            {
                sig.Reset();
            }
            catch (System.Exception e)
            {
                Common.Logger.Instance.Error("MtpCommunication:Signal", e.Message);
            }
        }

        /// <summary>
        /// Likewise, a Set after Dispose is logged instead of thrown, which matters for
        /// Disconnect's finally block.
        /// </summary>
        private void SetSignal(ManualResetEventSlim sig)
        {
            try
            {
                sig.Set();
            }
            catch (System.Exception e)
            {
                Common.Logger.Instance.Error("MtpCommunication:Signal", e.Message);
            }
        }

		/// <summary>
		/// 由Receiver类调用，等待数据传输完毕
		/// </summary>
		/// <returns>
		/// boolean
		/// </returns>
		private bool WaitDone(System.Threading.CancellationToken token)
		{
            try
            {
                // Cancelling the token throws OperationCanceledException, which is handled below
                // by cancelling the transaction. Without a response for DONE_TIME_OUT the wait goes
                // on only while data chunks keep arriving.
                while (!mTransactionEndSignal.Wait(DONE_TIME_OUT, token))
                {
                    // No data arrived during the last window, so the transaction is cancelled and
                    // false returned. A stall is therefore detected between 30 and 60 seconds
                    // after the last chunk, depending on where in its window that chunk arrived.
                    if (!mTransactionLiveSignal.IsSet)
                    {
                        CancelTransaction();
                        Common.Logger.Instance.Error("MtpCommunication:WaitDone", "operation timed out");
                        return false;
                    }
                    // Cleared so the next window counts only data that arrives during it.
                    ResetSignal(this.mTransactionLiveSignal);
                }

                return true;
            }
            catch (System.OperationCanceledException)
            {
                CancelTransaction();
                Common.Logger.Instance.Error("MtpCommunication:WaitDone", "operation canceled ");
                return false;
            }
            catch (System.Exception e)
            {
                Common.Logger.Instance.Error("MtpCommunication:WaitDone", e.Message);
                return false;
            }
            finally
            {
                // Both signals are cleared on every exit so the next Request starts from an unset
                // state.
                ResetSignal(this.mTransactionEndSignal);
                ResetSignal(this.mTransactionLiveSignal);
            }
		}

        /// <summary>
        /// Only the two signals are disposed; the channel and receiver are left as they are, and
        /// later Set or Reset calls are logged by SetSignal and ResetSignal.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.mTransactionEndSignal.Dispose();
                this.mTransactionLiveSignal.Dispose();
            }
            catch (System.Exception e)
            {
                Common.Logger.Instance.Error("MtpCommunication:Dispose", e.Message);
            }
        }
	}
}
