/*
 * Sends and receives messages over TCP, framing each payload with a 4-byte length prefix and
 * raising events for connect, disconnect, received messages and errors. Connect opens the socket,
 * raises OnConnect and starts an asynchronous receive. Each completed receive runs ReadCallback,
 * which hands the bytes to TcpProcessMessage. That method splits off every complete frame and then
 * starts the next receive after the leftover bytes. The StateObject passed along this chain holds
 * the receive buffer and the count of unprocessed bytes, and Send builds frames in the same layout
 * that the reader parses.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;

namespace NetworkClientComunication
{
    public class TCPClient
    {
        /// <summary>
        /// State Object for reading client data asynchronously
        /// </summary>
        public class StateObject
        {
            // Client  socket.

            public System.Net.Sockets.Socket Socket = null;
            /// <summary>
            /// Number of bytes in Buffer not yet split off as messages; the next receive writes
            /// starting at this offset.
            /// </summary>
            public uint TransferSize = 0;
            // Size of receive buffer.
            public const int BufferSize = 512000;
            // Receive buffer.
            public byte[] Buffer = new byte[BufferSize];
            /// <summary>
            /// Replaced with a new stream for each extracted message in TcpProcessMessage.
            /// </summary>
            public MemoryStream ms = new MemoryStream();
            public IPEndPoint EndPoint;
        }

        TcpClient _client;

        public delegate void OnConnectDelegate(object Sender);
        public event OnConnectDelegate OnConnect;

        public delegate void OnDisconnectDelegate(object Sender, IPEndPoint EndPoint);
        public event OnDisconnectDelegate OnDisconnect;

        public delegate void OnDataReceivedDelegate(object Sender, byte[] Data);
        public event OnDataReceivedDelegate OnDataReceived;

        public delegate void OnErrorDelegate(object Sender, Exception Exception);
        public event OnErrorDelegate OnError;

        private String _hostServerIP = "127.0.0.1";
        public String HostServerIP
        {
            get { return _hostServerIP; }
            set { _hostServerIP = value; }
        }

        private Int32 _comunicationPort = 8217;
        public Int32 ComunicationPort
        {
            get { return _comunicationPort; }
            set { _comunicationPort = value; }
        }

        public bool Connected
        {
            // Socket.Connected reflects the most recent socket operation, so this can stay true
            // until a send or receive fails.
            get { return _client != null && _client.Client != null && _client.Client.Connected == true; }
        }

        /// <summary>
        /// Connects to a specific Host
        /// </summary>
        public void Connect()
        {
            try
            {
                // The TcpClient constructor connects synchronously, so Connect blocks until
                // connected; any failure is reported through OnError instead of being thrown to
                // the caller.
                _client = new TcpClient(_hostServerIP, _comunicationPort);

                StateObject state = new StateObject();
                state.Socket = _client.Client;
                state.EndPoint = (IPEndPoint)_client.Client.RemoteEndPoint;

                // OnConnect fires before the first receive is started.
                if (OnConnect != null)
                    OnConnect(this);

                // Starts the receive chain, which TcpProcessMessage re-arms after every batch of
                // data.
                _client.Client.BeginReceive(state.Buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReadCallback), state);
            }
            catch (Exception ex)
            {
                if (OnError != null)
                    OnError(this, ex);
            }
        }

        /// <summary>
        /// Disconnects the client from the current connected server
        /// </summary>
        public void Disconnect()
        {
            if (_client != null && _client.Client != null)
            {
                // An already disconnected socket returns here without raising any event.
                if (_client.Client.Connected == false)
                {
                    return;
                }

                try
                {
                    // Closing the socket makes the pending EndReceive throw, which ReadCallback
                    // reports as OnDisconnect.
                    _client.Client.Close();
                }
                catch (Exception ex)
                {
                    if (OnError != null)
                        OnError(this, ex);
                }
            }
        }

        /// <summary>
        /// Receives data from the server
        /// </summary>
        /// <param name="ar"></param>
        private void ReadCallback(IAsyncResult ar)
        {
            StateObject state = (StateObject)ar.AsyncState;
            Socket handler = state.Socket;
            // Read data from the client socket. 
            Int32 bytesRead = 0;

            try
            {
                // EndReceive returns the byte count; zero means the remote side closed the
                // connection, which is handled below.
                bytesRead = handler.EndReceive(ar);
            }
            catch (System.Net.Sockets.SocketException)
            {
                // Socket errors and disposal count as a disconnect, and any other exception goes
                // to OnError; none of these paths starts another receive, so the chain ends.
                if (OnDisconnect != null)
                    OnDisconnect(this, state.EndPoint);

                return;
            }
            catch (ObjectDisposedException)
            {
                if (OnDisconnect != null)
                    OnDisconnect(this, state.EndPoint);

                return;
            }
            catch (Exception ex)
            {
                if (OnError != null)
                    OnError(this, ex);

                return;
            }

            if (bytesRead > 0)
            {
                TcpProcessMessage(bytesRead, handler, state);
            }
            else
            {
                if (OnDisconnect != null)
                    OnDisconnect(this, state.EndPoint);
            }
        }

        /// <summary>
        /// Processes the data received from the remote server
        /// </summary>
        /// <param name="NumBytesRead"></param>
        /// <param name="Handler"></param>
        /// <param name="State"></param>
        private void TcpProcessMessage(int NumBytesRead, Socket Handler, StateObject State)
        {
            // Adds the newly received bytes to those left over from earlier receives.
            State.TransferSize += Convert.ToUInt32(NumBytesRead);

            try
            {
                // Loops because one receive can contain several complete frames; it stops once the
                // remaining bytes no longer cover a header plus its declared length.
                while (ContainsMessage(State.Buffer, Convert.ToInt32(State.TransferSize)))
                {
                    try
                    {
                        // Example: with TransferSize 10 and a prefix of 3, msg gets bytes 4 to 6,
                        // bytes 7 to 9 move to the front of a fresh buffer, and TransferSize
                        // becomes 10 - 7 = 3.
                        Int32 msgSize = GetMsgSize(State.Buffer);

                        byte[] msg = new byte[msgSize];
                        Array.Copy(State.Buffer, 4, msg, 0, msgSize);
                        byte[] nextMsg = new byte[StateObject.BufferSize];
                        Array.Copy(State.Buffer, msgSize + 4, nextMsg, 0, Convert.ToInt32(State.TransferSize) - (msgSize + 4));
                        // The next BeginReceive uses this new array because it reads State.Buffer.
                        State.Buffer = nextMsg;
                        State.TransferSize = Convert.ToUInt32(Convert.ToInt32(State.TransferSize) - (msgSize + 4));

                        State.ms = new MemoryStream();
                        State.ms.Write(msg, 0, msgSize);

                        // Handlers receive only the payload, without the length prefix.
                        if (OnDataReceived != null)
                            OnDataReceived(this, State.ms.ToArray());

                        State.ms.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {

            }

            //Incomplete Message received
            try
            {
                // Receives into the free space after any partial frame, so a frame split across
                // several receives is completed in place.
                Handler.BeginReceive(State.Buffer, Convert.ToInt32(State.TransferSize), StateObject.BufferSize - Convert.ToInt32(State.TransferSize), 0,
                new AsyncCallback(ReadCallback), State);
            }
            catch (Exception ex)
            {
                if (OnError != null)
                    OnError(this, ex);
            }
        }

        /// <summary>
        /// Check if the transfer buffer contains a complete message
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        private bool ContainsMessage(byte[] buffer, Int32 size)
        {
            // At least the 4-byte prefix must be present before the length can be read.
            if (size >= 4)
            {
                Int32 MsgSize = GetMsgSize(buffer);

                //MsgSize - 4 Size is included
                if ((MsgSize <= (size - 4)))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the Size of the current Message/Data inside the transfer buffer
        /// </summary>
        /// <param name="rawMessage"></param>
        /// <returns></returns>
        private Int32 GetMsgSize(byte[] rawMessage)
        {
            byte[] rawMsgSize = new byte[4];
            Array.Copy(rawMessage, 0, rawMsgSize, 0, 4);
            // BitConverter uses the machine's byte order; Convert.ToInt32 throws OverflowException
            // for values above Int32.MaxValue.
            return Convert.ToInt32(BitConverter.ToUInt32(rawMsgSize, 0));
        }

        /// <summary>
        /// Sends a string of data to the remote server
        /// </summary>
        /// <param name="Data"></param>
        public void Send(String Data)
        {
            // The string is encoded as UTF-8 and then framed like any byte payload.
            Byte[] byteData = Encoding.UTF8.GetBytes(Data);
            Send(byteData);
        }

        /// <summary>
        /// Sends a packet of data to the remote server
        /// </summary>
        /// <param name="Data"></param>
        public void Send(byte[] Data)
        {
            // The prefix is the payload length in machine byte order, matching GetMsgSize; an
            // empty array produces a 4-byte frame whose length is zero.
            byte[] byteMsgSize = BitConverter.GetBytes((UInt32)Data.Length);

            byte[] transferByte = new byte[Data.Length + 4];

            Array.Copy(Data, 0, transferByte, 4, Data.Length);
            Array.Copy(byteMsgSize, 0, transferByte, 0, 4);

            // Uses _client directly, so Connect must have created it first. The call returns
            // before the data is sent, and send failures reach OnError through SendCallback.
            _client.Client.BeginSend(transferByte, 0, transferByte.Length, SocketFlags.None, new AsyncCallback(SendCallback), _client.Client);
        }

        /// <summary>
        /// Data Sent to Server
        /// </summary>
        /// <param name="ar"></param>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                Socket handler = (Socket)ar.AsyncState;
                // EndSend completes the asynchronous send and throws any error the send produced.
                handler.EndSend(ar);
            }
            catch (Exception ex)
            {
                if (OnError != null)
                    OnError(this, ex);
            }
        }
    }
}
