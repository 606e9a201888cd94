/*
 * Opens a TCP connection to a remote host for the MTP layer and hands it out as a stream. Connect
 * needs the host as an IP literal. It lets InitSocket bind the client to a local address whose
 * first three bytes match the target's, then makes up to ten tries through ConnectTo. ConnectNew
 * instead makes up to ten rounds through ConnectToNew, which walks a port list in order.
 * InputStream and OutputStream return the same object: the SSL stream when one is set, otherwise
 * the socket's network stream. Dispose closes everything and nulls both fields under a lock on the
 * instance, so a later connect builds a fresh client.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Net;
using System.Threading.Tasks;

namespace BelsaNex.Mtp
{
    class MtpChannel : IDisposable
    {
        /// <summary>
        /// Created by the connect methods only while null and set back to null by Dispose; the
        /// stream properties and Dispose test it for null rather than assuming a connection.
        /// </summary>
        private TcpClient mSocket;
        /// <summary>
        /// When non-null it takes precedence over the raw socket stream in both stream properties,
        /// and Dispose releases it after closing the socket.
        /// </summary>
        private SslStream mSslStream;

        public MtpChannel()
        {
        }

        private bool GetLocalInterface(string hostname, out IPAddress localip)
        {
            localip = IPAddress.Any;

            if (string.IsNullOrEmpty(hostname) || hostname == "0.0.0.0")
            {
                Common.Logger.Instance.Info("MtpChannel:IsSameWlan",  "illegal remote address: " + hostname);
                return false;
            }

            IPAddress remoteIP = IPAddress.Any;
            // Only literal addresses pass; a host name fails here and the caller falls back to a
            // client with no explicit bind.
            if (!IPAddress.TryParse(hostname, out remoteIP))
            {
                return false;
            }

            string localHostName = Dns.GetHostName();   //获取主机名称
            byte[] remoteArray = remoteIP.GetAddressBytes();
            foreach (IPAddress host in Dns.GetHostAddresses(localHostName))//解析IP安排
            {
                Common.Logger.Instance.Info("MtpChannel:IsSameWlan", host.ToString());
                byte[] local = host.GetAddressBytes();
                // With IPv4 this means the same /24 network; when several local addresses match,
                // the order Dns returns them in decides which one is used.
                if (remoteArray[0] == local[0] && remoteArray[1] == local[1] && remoteArray[2] == local[2])
                {
                    localip = host;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds mSocket bound to the matching local address with port 0, so the operating system
        /// picks the local port. When no address matches it creates an IPv4 client with no explicit
        /// bind. If the lookup or the bind throws, it logs the error and falls back to a default
        /// TcpClient, so mSocket is set whenever this returns normally.
        /// </summary>
        private void InitSocket(string dst)
        {
            try
            {
                IPAddress ipAddress = IPAddress.Any;
                if (!GetLocalInterface(dst, out ipAddress))
                {
                    mSocket = new TcpClient(AddressFamily.InterNetwork);

                    Common.Logger.Instance.Info("MtpChannel:InitSocket", "no local interface.");
                    return;
                }
                IPEndPoint ep = new IPEndPoint(ipAddress, 0);
                mSocket = new TcpClient(ep);

                Common.Logger.Instance.Info("MtpChannel:InitSocket", "IPEndPoint: " + ep.ToString());
            }
            catch (Exception exp)
            {
                Common.Logger.Instance.Error("MtpChannel:InitSocket", exp.Message);
                mSocket = new TcpClient();
            }
        }

        /// <summary>
        /// Each round tries every port once through ConnectToNew, for up to ten rounds.
        /// Cancellation is checked only between rounds, and when seen it disposes the channel
        /// before returning false. The host goes to ConnectAsync as a string, so it may be a name
        /// that gets resolved there, and no local interface is bound.
        /// </summary>
        public async Task<bool> ConnectNew(string hostname, List<int> ports, bool bEncrypt, CancellationToken token)
        {
            if (string.IsNullOrEmpty(hostname) || ports == null || ports.Count <= 0) return false;

            int cnt = 10;
            while (cnt-- > 0)
            {
                if (token.IsCancellationRequested)
                {
                    Dispose();
                    return false;
                }
                // mSocket is null on first use or after Dispose, and then a plain client with no
                // explicit bind is created.
                if (mSocket == null) mSocket = new TcpClient();
                if (await ConnectToNew(hostname, ports, bEncrypt))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Needs hostname as an IP literal and servicename as a decimal port string, and makes up
        /// to ten tries through ConnectTo. Cancellation is checked before each try and disposes the
        /// channel.
        /// </summary>
        public async Task<bool> Connect(string hostname, string servicename, bool bEncrypt, CancellationToken token)
        {
            if (string.IsNullOrEmpty(hostname) || string.IsNullOrEmpty(servicename))
                return false;

            int cnt = 10;

            IPAddress target = IPAddress.Any;

            // The creation runs under the same instance lock that Dispose takes when it clears the
            // fields.
            lock (this)
            {
                if (mSocket == null) InitSocket(hostname);
            }

            // Parsing happens after InitSocket, so an invalid host still leaves a created but
            // unconnected client in mSocket.
            if (!IPAddress.TryParse(hostname, out target))
            {
                Common.Logger.Instance.Error("MtpChannel:Connect", hostname + " is invalid ip address");
                return false;
            }

            while (cnt-- > 0)
            {
                if (token.IsCancellationRequested)
                {
                    Dispose();
                    return false;
                }
                if (mSocket == null) mSocket = new TcpClient();
                if (await ConnectTo(target, servicename, bEncrypt))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Does a reverse lookup of target and only logs each address it gets back; lookup errors
        /// are logged and swallowed.
        /// </summary>
        private void Resolve(IPAddress target)
        {
            try
            {
                foreach (IPAddress address in Dns.GetHostEntry(target).AddressList)
                {
                    Common.Logger.Instance.Info("MtpChannel:Connect", target.ToString() + " address list: " + address.ToString());
                }
            }
            catch (System.Exception e)
            {
                Common.Logger.Instance.Error("MtpChannel:Resolve", e.Message);
            }
        }

        /// <summary>
        /// Tries the ports in list order and returns true at the first successful ConnectAsync.
        /// Each failure is logged and the next port is tried, and false comes back after the last
        /// one fails; e.g. with ports [a, b, c] and only c listening, a and b log errors and c
        /// returns true. The finally block logs the end of every attempt, including the successful
        /// one.
        /// </summary>
        private async Task<bool> ConnectToNew(string hostname, List<int> ports, bool bEncrypt)
        {
            if (string.IsNullOrEmpty(hostname) || ports == null || ports.Count <= 0) return false;
            int index = -1;
            int port = 0;
            while (true)
            {
                index++;
                if (index >= ports.Count) return false;

                port = ports[index];

                try
                {
                    await mSocket.ConnectAsync(hostname, port);
                    Common.Logger.Instance.Info("MtpChannel:ConnectTo", string.Format("succcess to connect to: {0} : {1}...", hostname, port));
                    return true;
                }
                catch (System.Exception e)
                {
                    Common.Logger.Instance.Error("MtpChannel:ConnectTo", string.Format("fail to connect to: {0} : {1}...，错误信息：{2}", hostname, port, e.Message));
                    if (index >= (ports.Count - 1))
                        return false;
                    else
                        continue;
                }
                finally
                {
                    Common.Logger.Instance.Info("MtpChannel:ConnectTo", string.Format("end connect to: {0} : {1}...", hostname, port));
                }
            }
        }

        /// <summary>
        /// Makes one attempt on the port parsed from servicename. A non-numeric or out-of-range
        /// value makes int.Parse or ConnectAsync throw, which is logged and reported as false, so
        /// Connect uses up its tries on it.
        /// </summary>
        private async Task<bool> ConnectTo(IPAddress target, string servicename, bool bEncrypt)
        {
            try
            {
                Common.Logger.Instance.Info("MtpChannel:ConnectTo", "start connect to: " + target.ToString() + ":" + servicename + "...");

                await mSocket.ConnectAsync(target, int.Parse(servicename));

                return true;
            }
            catch (System.Exception e)
            {
                Common.Logger.Instance.Error("MtpChannel:ConnectTo", e.Message);
                return false;
            }
            finally
            {
                Common.Logger.Instance.Info("MtpChannel:ConnectTo", "end connect to: " + target.ToString() + ":" + servicename + "...");
            }
        }

        public void Disconnect()
        {
            this.Dispose();
        }

        /// <summary>
        /// GetStream throws when the client is not connected; null comes back only when no client
        /// exists.
        /// </summary>
        public Stream InputStream
        {
            get
            {
                if (mSslStream != null) return mSslStream;
                if (mSocket != null) return mSocket.GetStream();
                return null;
            }
        }

        /// <summary>
        /// Returns the same object as InputStream, so reads and writes share one duplex stream.
        /// </summary>
        public Stream OutputStream
        {
            get
            {
                if (mSslStream != null) return mSslStream;
                if (mSocket != null) return mSocket.GetStream();
                return null;
            }
        }

        /// <summary>
        /// Closes the socket before disposing the SSL stream. Any exception is logged, and the
        /// finally block still clears both fields under the instance lock, which lets a later
        /// connect start over.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (mSocket != null) mSocket.Close();
                if (mSslStream != null) mSslStream.Dispose();
            }
            catch (System.Exception exc)
            {
                Common.Logger.Instance.Error("MtpChannel:Dispose", exc.Message);
            }
            finally
            {
                lock (this)
                {
                    mSocket = null;
                    mSslStream = null;
                }
            }
        }
    }
}
