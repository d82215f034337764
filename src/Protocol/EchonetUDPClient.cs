/*
 * Carries ECHONET Lite frames over UDP port 3610. Open binds one socket on the given interface, or
 * on any IPv4 address if none is given. It joins the multicast group for that address family and
 * starts a chain of asynchronous receives. Each completed receive parses the datagram, raises
 * PacketReceived with the sender's address and then arms the next receive. Send and SendMulticast
 * serialise a packet with ToDatagram and need an open socket. Close or Dispose closes the socket,
 * which ends the receive chain through ObjectDisposedException, and Open may then be called again.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace CaoProv.EchonetLite.Protocol
{
    /// <summary>
    /// 受信イベント用のデリゲート
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    delegate void PacketReceivedEventHandler(object sender, PacketReceivedEventArgs e);

    /// <summary>
    /// ECHONETテレグラム用の UDP クラスです。
    /// </summary>
    class EchonetUDPClient : IDisposable
    {
        static readonly IPAddress ECHONET_MULTICAST_ADDRESS_IPV4 = IPAddress.Parse("224.0.23.0");
        static readonly IPAddress ECHONET_MULTICAST_ADDRESS_IPV6 = IPAddress.Parse("ff02::1");
        public const int ECHONET_PORT = 3610;

        /// <summary>
        /// Null while closed; Open, Send and Close use this field to tell whether the socket is
        /// open.
        /// </summary>
        UdpClient _client;
        /// <summary>
        /// Set by Open from the bound address family and kept after Close; SendMulticast sends to
        /// this address.
        /// </summary>
        IPAddress _multicastAddress;

        /// <summary>
        /// 受信イベント
        /// </summary>
        public event PacketReceivedEventHandler PacketReceived;

        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        public EchonetUDPClient()
        {
        }

        /// <summary>
        /// リソースの破棄
        /// </summary>
        public void Dispose()
        {
            // Does the same as Close, so a using block releases the socket.
            Close();
        }

        /// <summary>
        /// ソケットを生成します。
        /// </summary>
        /// <param name="myIp">マルチキャストの送信を行うインタフェースです。</param>
        public void Open(IPAddress myIp)
        {
            // A second Open without Close is refused, so the bound socket is not replaced while
            // its receive chain runs.
            if (_client != null) throw new InvalidOperationException();

            // With no interface given, the socket binds to every IPv4 address, so the IPv4 group
            // is the one joined.
            IPAddress myIpAddress = IPAddress.Any;
            if (myIp != null)
            {
                myIpAddress = myIp;
            }

            switch (myIpAddress.AddressFamily)
            {
                case AddressFamily.InterNetwork:
                    _multicastAddress = ECHONET_MULTICAST_ADDRESS_IPV4;
                    break;
                case AddressFamily.InterNetworkV6:
                    _multicastAddress = ECHONET_MULTICAST_ADDRESS_IPV6;
                    break;
                default:
                    // Only IPv4 and IPv6 are handled, and this throws before any socket is
                    // created.
                    throw new NotSupportedException();
            }
            //Socket生成
            _client = new UdpClient(new IPEndPoint(myIpAddress, ECHONET_PORT));
            try
            {
                _client.JoinMulticastGroup(_multicastAddress, myIpAddress);
            }
            catch
            {
                // A failed join closes the socket again, so nothing stays bound and Open can run
                // again.
                Close();
                throw;
            }
            // With loopback off, this host's own multicast sends do not come back to this socket.
            _client.MulticastLoopback = false;
            //受信プロセスを起動します。
            _client.BeginReceive(ReceiveProc, _client);
        }

        /// <summary>
        /// Socketを閉じます。
        /// </summary>
        public void Close()
        {
            if (_client != null)
            {
                _client.Close();
                // Clearing the field lets Open run again; a pending receive still holds the closed
                // socket and ends with ObjectDisposedException.
                _client = null;
            }
        }

        public EndPoint LocalEndPoint
        {
            // Null when the client is not open.
            get { return _client?.Client?.LocalEndPoint; }
        }

        /// <summary>
        /// 指定したアドレスへデータを送信します。
        /// </summary>
        /// <param name="address"></param>
        /// <param name="packet"></param>
        public void Send(string address, EchonetPacket packet)
        {
            // IPAddress.Parse throws FormatException for a malformed address string.
            Send(IPAddress.Parse(address), packet);
        }

        /// <summary>
        /// 指定したアドレスへデータを送信します。
        /// </summary>
        /// <param name="address"></param>
        /// <param name="packet"></param>
        public void Send(IPAddress address, EchonetPacket packet)
        {
            // Throws when not open, which also covers SendMulticast called before Open.
            if (_client == null) throw new InvalidOperationException();
            var data = packet.ToDatagram();
            // Both unicast and multicast sends go to port 3610 at the target.
            _client.Send(data, data.Length, new IPEndPoint(address, ECHONET_PORT));
        }

        /// <summary>
        /// データをマルチキャストで送信します。
        /// </summary>
        /// <param name="packet"></param>
        public void SendMulticast(EchonetPacket packet)
        {
            Send(_multicastAddress, packet);
        }

        /// <summary>
        /// データ受信プロセスです。
        /// </summary>
        /// <param name="asyncResult"></param>
        void ReceiveProc(IAsyncResult asyncResult)
        {
            try
            {

                // The socket comes from the async state rather than the field, so the callback
                // finishes against the socket it was started on, even after Close or a new Open.
                var udpClient = (UdpClient)asyncResult.AsyncState;
                IPEndPoint remoteip = null;
                byte[] datagram;
                try
                {
                    datagram = udpClient.EndReceive(asyncResult, ref remoteip);
                }
                catch (SocketException)
                {
                    // A receive error, such as a reset after a send to a node that does not listen,
                    // ends only this receive: the next one is armed, and the error is logged below.
                    udpClient.BeginReceive(ReceiveProc, udpClient);
                    throw;
                }
                try
                {
                    EchonetPacket packet = new EchonetPacket(datagram);
                    if (packet.Data != null)
                    {
                        try
                        {
                            // Handler exceptions are logged here, so a failing subscriber neither
                            // counts as a parse failure nor stops receiving; the event runs inside
                            // the receive callback.
                            PacketReceived?.Invoke(this, new PacketReceivedEventArgs(remoteip.Address, packet));
                        }
                        catch (Exception e)
                        {
                            ORiN2.ManagedCaoProvBase.Logger.GetLogger("CAO").LogEvent(ORiN2.ManagedCaoProvBase.LogLevel.Error,
                                System.Runtime.InteropServices.Marshal.GetHRForException(e), "[CaoProv.ECHONETLite] PacketReceived event execute failed. [{0}]\n{1}", String.Join(" ", datagram.Select(x => x.ToString("X2"))), e);
                        }
                    }

                }
                catch (Exception e)
                {
                    // Malformed frames are logged with their bytes in hex and then skipped, and
                    // the next receive is still armed below.
                    ORiN2.ManagedCaoProvBase.Logger.GetLogger("CAO").LogEvent(ORiN2.ManagedCaoProvBase.LogLevel.Error,
                        System.Runtime.InteropServices.Marshal.GetHRForException(e), "[CaoProv.ECHONETLite] EchonetPacket parse failed. [{0}]\n{1}", String.Join(" ", datagram.Select(x => x.ToString("X2"))), e);
                }
                // Arming the next receive only after a datagram is handled keeps a single receive
                // pending at a time.
                udpClient.BeginReceive(ReceiveProc, udpClient);
            }
            catch (ObjectDisposedException)
            {
                // EndReceive or BeginReceive on a closed socket lands here, and the chain stops
                // without arming another receive.
                ORiN2.ManagedCaoProvBase.Logger.GetLogger("CAO").LogEvent(ORiN2.ManagedCaoProvBase.LogLevel.System, "[CaoProv.ECHONETLite] Socket closed.");
            }
            catch (Exception e)
            {
                // Other errors are logged here, including the rethrown SocketException, for which
                // the next receive was already armed.
                ORiN2.ManagedCaoProvBase.Logger.GetLogger("CAO").LogEvent(ORiN2.ManagedCaoProvBase.LogLevel.Error,
                        System.Runtime.InteropServices.Marshal.GetHRForException(e), "[CaoProv.ECHONETLite] Data receive error.\n{0}", e);
            }

        }

    }
}
