/*
 * Sends and receives OSC packets over TCP, framing each packet with a 4-byte big-endian length.
 * Connect starts an asynchronous connect, and every completion goes to the static
 * SocketEvent_Completed, which finds the client through the SocketArgs token and dispatches on the
 * operation. After connecting, Listen re-arms one reusable receive after each chunk, and
 * ProcessReceive reassembles frames across chunks using fields that persist between calls. Each
 * send blocks its caller on sendBlock until the completion handler sets it, on success or failure.
 * Socket errors clear the socket state and raise ConnectionLost; exceptions in the handler are
 * shown through the main page's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using System.IO;
using System.Threading;
using System.Windows;

namespace SLPatcher
{
    /// <summary>
    /// Provides an abstracted OSC client.
    /// </summary>
    public class TcpOscClient : IDisposable
    {
        /// <summary>
        /// Set by Connect; SendDatagram sends nothing while it is null.
        /// </summary>
        private DnsEndPoint hostEntry;
        private Socket TCPClient;
        /// <summary>
        /// The reusable receive args; null until the first Listen, and cleared on connect or
        /// disconnect so the next Listen binds fresh args to the new socket.
        /// </summary>
        private SocketAsyncEventArgs TCPInput;
        /// <summary>
        /// Reset before each send and set by the completion handler; SendDatagram waits on it.
        /// </summary>
        ManualResetEvent sendBlock = new ManualResetEvent(false);
        ManualResetEvent recvBlock = new ManualResetEvent(false);

        /// <summary>
        /// DatagramSize is the body length of the frame in progress, and a value below 1 means a
        /// header is expected next.
        /// </summary>
        int DatagramSize;
        int BytesRead;
        /// <summary>
        /// Collects a 4-byte header that may be split across two chunks; SizeHeaderRead counts how
        /// many bytes have arrived.
        /// </summary>
        byte[] SizeHeader = new byte[4];
        int SizeHeaderRead;
        /// <summary>
        /// Body bytes of the current frame gathered so far.
        /// </summary>
        MemoryStream Datagram = new MemoryStream();

        /// <summary>
        /// The completion handler is static, so this token carries the client and the socket the
        /// operation was started on.
        /// </summary>
        struct SocketArgs
        {
            public TcpOscClient app;
            public Socket sock;
            public SocketArgs(TcpOscClient a, Socket s)
            {
                app = a;
                sock = s;
            }
        }

        public delegate void ReceiveHandler(byte[] datagram);
        public delegate void ConnectServerHandler();
        public delegate void SocketErrorHandler(SocketError error);

        /// <summary>
        /// Event is called every time a datagram is received.
        /// </summary>
        public event ReceiveHandler Receive;

        public event ConnectServerHandler Connected;

        public event SocketErrorHandler ConnectionLost;

        public void CloseSocket()
        {
            if (TCPClient != null)
                TCPClient.Close();
        }

        public void Dispose()
        {
            if (TCPClient != null)
                TCPClient.Close();
        }

        /// <summary>
        /// Returns before the connect finishes; Connected or ConnectionLost reports the outcome
        /// later.
        /// </summary>
        public void Connect(string host, int port)
        {
            TCPClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Cleared so receives are not issued with args bound to an earlier socket.
            TCPInput = null;

            hostEntry = new DnsEndPoint(host, port);
            SocketAsyncEventArgs oscConnect = new SocketAsyncEventArgs();

            oscConnect.RemoteEndPoint = hostEntry;
            oscConnect.UserToken = new SocketArgs(this, TCPClient);
            oscConnect.Completed += new EventHandler<SocketAsyncEventArgs>(SocketEvent_Completed);

            TCPClient.ConnectAsync(oscConnect);
        }

        private static ManualResetEvent clientDone = new ManualResetEvent(false);

        private static void SocketEvent_Completed(object sender, SocketAsyncEventArgs e)
        {
            if (e == null)
                return;

            SocketArgs args = (SocketArgs)e.UserToken;
            TcpOscClient self = args.app;

            try
            {
                // On any failure the sender is released, the client socket disposed, the token's
                // socket shut down if still connected, ConnectionLost raised and the state
                // cleared.
                if (e.SocketError != SocketError.Success)
                {
                    // A failed send must still release SendDatagram's wait.
                    self.sendBlock.Set();

                    if (self.TCPClient != null) self.TCPClient.Dispose();

                    Socket sock = args.sock;
                    
                    if (sock != null)
                        if (sock.Connected)
                            sock.Shutdown(SocketShutdown.Both);

                    self.ConnectionLost(e.SocketError);
                    self.TCPClient = null;
                    self.TCPInput = null;
                    return;
                }

                switch (e.LastOperation)
                {
                    case SocketAsyncOperation.Connect:
                        self.ProcessConnect(e);
                        break;

                    case SocketAsyncOperation.Receive:
                        // No bytes means the server closed the connection, so it is not read again.
                        if (e.BytesTransferred == 0)
                        {
                            args.sock.Dispose();
                            self.TCPClient = null;
                            self.TCPInput = null;
                            self.ConnectionLost(SocketError.Disconnecting);
                            break;
                        }
                        // The chunk is processed before the next receive is armed, so the frame
                        // state is never shared by two chunks at once.
                        self.ProcessReceive(e);
                        self.Listen(args.sock);
                        break;

                    case SocketAsyncOperation.Send:
                        self.ProcessSend(e);
                        self.sendBlock.Set();
                        break;

                    default:
                        throw new Exception("Invalid operation");
                }
            }
            catch (Exception ex)
            {
                // Messages are marshalled through the main page's Dispatcher to reach the UI
                // thread.
                MainPage.Singleton.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(ex.Message, "Network Error", MessageBoxButton.OK);
                }));
            }
        }

        private void ProcessSend(SocketAsyncEventArgs e)
        {
        }

        /// <summary>
        /// Walks the chunk with ReadPtr, switching between header and body; one chunk may finish
        /// several frames or only part of one. Example: 10 bytes "00 00 00 04", four body bytes,
        /// then two bytes: the header gives size 4, the body fires Receive, and the last two bytes
        /// wait in SizeHeader with SizeHeaderRead 2.
        /// </summary>
        private void ProcessReceive(SocketAsyncEventArgs e)
        {
            BytesRead = e.BytesTransferred;

            int ReadPtr = 0;

            while (ReadPtr < BytesRead)
            {
                // A size below 1 counts as no frame in progress, so a zero-length frame raises no
                // Receive and the next four bytes are read as a header.
                if (DatagramSize < 1)
                {
                    // Copies only what the header still lacks, limited to what is left in this
                    // chunk.
                    int HeaderBytes = Math.Min(SizeHeader.Length - SizeHeaderRead, BytesRead - ReadPtr);

                    Array.Copy(e.Buffer, e.Offset + ReadPtr, SizeHeader, SizeHeaderRead, HeaderBytes);

                    SizeHeaderRead += HeaderBytes;
                    ReadPtr += HeaderBytes;

                    if (SizeHeaderRead == SizeHeader.Length)
                    {
                        // The length arrives big-endian and is converted to host order.
                        DatagramSize = IPAddress.NetworkToHostOrder(
                            BitConverter.ToInt32(SizeHeader, 0));

                        SizeHeaderRead = 0;
                    }
                }
                else
                {
                    // Bytes still needed to finish the body, capped below at what remains in the
                    // chunk.
                    int ReadSize = DatagramSize - (int)Datagram.Length;

                    if (ReadSize > BytesRead - ReadPtr)
                        ReadSize = BytesRead - ReadPtr;

                    Datagram.Write(e.Buffer, e.Offset + ReadPtr, ReadSize);

                    ReadPtr += ReadSize;

                    // Process if done
                    if (Datagram.Length >= DatagramSize)
                    {
                        // Receive gets an array from ToArray; the stream is then emptied and
                        // reused for the next frame.
                        if (Receive != null)
                            Receive(Datagram.ToArray());

                        this.DatagramSize = 0;
                        Datagram.SetLength(0);
                    }
                }
            }
        }

        private void Listen(Socket sock)
        {
            // The first call builds args with a 1024-byte buffer bound to this socket; later calls
            // reuse them.
            if (TCPInput == null)
            {
                TCPInput = new SocketAsyncEventArgs();

                TCPInput.SetBuffer(new byte[1024], 0, 1024);
                TCPInput.Completed += new EventHandler<SocketAsyncEventArgs>(SocketEvent_Completed);
                TCPInput.RemoteEndPoint = hostEntry;
                TCPInput.UserToken = new SocketArgs(this, sock);

                BytesRead = 0;
            }

            // A false return means the receive finished at once and Completed will not be raised,
            // so the handler is called directly.
            if (!sock.ReceiveAsync(TCPInput))
                SocketEvent_Completed(this, TCPInput);
        }

        private void ProcessConnect(SocketAsyncEventArgs e)
        {
            SocketArgs args = (SocketArgs)e.UserToken;
            
            // Receiving is armed before Connected is raised, so replies to messages sent from a
            // Connected handler are read.
            Listen(args.sock);
            
            if (Connected != null)
                Connected();
        }

        /// <summary>
        /// The single item is wrapped in an array, so the default sends one null argument.
        /// </summary>
        public void SendOscMessage(string address, object msg=null)
        {
            SendOscMessage( TCPClient, address, new object[] { msg} );
        }

        public void SendOscMessage(string address, params object[] items)
        {
            SendOscMessage(TCPClient, address, items);
        }

        /// <summary>
        /// Several messages go out as one OSC bundle inside a single frame.
        /// </summary>
        public void SendOscMessages(params Tuple<string, object[]>[] Messages)
        {
            SendDatagram(TCPClient, OsEncoder.EncodeBundle(Messages));
        }

        private void SendDatagram(Socket sock, byte[] packet)
        {
            if (hostEntry != null && TCPClient != null)
            {
                SocketAsyncEventArgs oscEvt = new SocketAsyncEventArgs();

                oscEvt.RemoteEndPoint = hostEntry;

                MemoryStream Framed = new MemoryStream();
                // A 12-byte packet is framed as "00 00 00 0C" followed by the 12 packet bytes.
                Framed.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(packet.Length)), 0, 4);
                Framed.Write(packet, 0, packet.Length);

                // GetBuffer can be longer than the data, so the count is limited to Framed.Length.
                oscEvt.SetBuffer(Framed.GetBuffer(), 0, (int)Framed.Length);
                oscEvt.Completed += new EventHandler<SocketAsyncEventArgs>(SocketEvent_Completed);
                oscEvt.UserToken = new SocketArgs(this, TCPClient);

                // Reset before sending; on a synchronous completion the handler sets it before
                // WaitOne, so the wait returns at once.
                sendBlock.Reset();

                if (!TCPClient.SendAsync(oscEvt))
                    SocketEvent_Completed(this, oscEvt);

                sendBlock.WaitOne();
            }
            else
            {
                // With no connection the send is reported through ConnectionLost instead.
                ConnectionLost(SocketError.NotConnected);
            }
        }

        private void SendOscMessage(Socket sock, string address, object[] message)
        {
            SendDatagram(sock, OsEncoder.Encode(address, message));
        }
    }
}
