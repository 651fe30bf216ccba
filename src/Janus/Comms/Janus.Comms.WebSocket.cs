/*
 * Implements a WebSocket client over either a plain or a TLS socket client, picked by the SSL flag
 * each time the transport is used. ConnectTo allocates the receive buffers, subscribes the
 * handshake handlers and opens the transport. Once the link is up, an HTTP upgrade request is sent
 * and the reply text is gathered until a blank line. A 101 reply swaps in the framed handlers,
 * reports the connection and passes any leftover bytes to RX, which appends to RXBuffer and lets
 * AddDataToSecondBuffer cut out complete frames, joining fragments in secondaryBuffer, answering
 * pings and raising pong handlers. Outgoing payloads are wrapped by ToWebSocketPacket as single
 * masked text frames.
 */
using System;
using System.Linq;
using System.Text;
using Janus.Debug;

namespace Janus.Comms
{
	/// <summary>
	/// Both phases report through Raise_SocketStatusChange and the onConnectionStatusChanged
	/// callback, but a CONNECTED status from the transport is not passed on; listeners see
	/// CONNECTED only after the server accepts the upgrade.
	/// </summary>
	internal class WebSocket : Socket, CommsInterface
	{
		/// <summary>
		/// Signature for pong listeners; the argument is this WebSocket, passed when a PONG frame
		/// is parsed.
		/// </summary>
		public delegate void J_WebSocketOnPongEventHandler(Socket j_Socket);
		
        /// <summary>
        /// Created in the constructor; handshake, send and receive steps log through it, and
        /// DebugSystem exposes its name.
        /// </summary>
        private Printer myDebugger;
        public string DebugSystem { get { return myDebugger.Name; } }
        /// <summary>
        /// Kept as a plain delegate field so it can be invoked directly: with true after a 101
        /// reply, and with false on a disconnect or a refused upgrade.
        /// </summary>
        private ConnectionStatusChangedEventHandler _onConnectionStatusChanged;
        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged
        {
            add { _onConnectionStatusChanged += value; }
            remove { _onConnectionStatusChanged -= value; }
        }


        /// <summary>
        /// Invoked with each complete, unmasked message payload, right after Raise_RX; messages
        /// with an empty payload never reach it.
        /// </summary>
        private ReceivedFromNetworkEventHandler _onReceivedFromNetwork;
        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork
        {
            add { _onReceivedFromNetwork += value; }
            remove { _onReceivedFromNetwork -= value; }
        }


        /// <summary>
        /// Both clients are created up front and TcpClient picks one by _ssl on every access. So
        /// SSL has to be set before ConnectTo and left unchanged until disconnect; otherwise later
        /// unsubscribes and sends go to the other client.
        /// </summary>
        private TCPSocketClient tcpClient;
        private SSLSocketClient sslClient;
        /// <summary>
        /// Extra handshake headers. They are never cleared, so they are sent again on every
        /// reconnect, after Sec-WebSocket-Version, in the dictionary's enumeration order.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> customUpgradeHeaders;
        
        /// <summary>
        /// Request target written into the upgrade line. ConnectTo sets it; _path only holds what
        /// Initialise stored for Connect.
        /// </summary>
        private string Path = "";
		private bool _ssl = false;
		
        public WebSocket()
        {
            myDebugger = Janus.Debug.Manager.CreatePrinter(this);
			tcpClient = new TCPSocketClient();
			sslClient = new SSLSocketClient();
			customUpgradeHeaders = new System.Collections.Generic.Dictionary<string, string>();
        }

        /// <summary>
        /// Handshake reply text gathered across receives until a blank line appears. It is cleared
        /// after each complete reply and in Disconnect.
        /// </summary>
        private string pre_negotiated_buffer = "";
        private byte[] headerBytes = new byte[36];

        /// <summary>
        /// RXBuffer holds raw received bytes not yet parsed, filled up to posInBuffer.
        /// secondaryBuffer holds the unmasked payloads of non-final fragments, filled up to
        /// posInSecondaryBuffer. ConnectTo allocates both at bufferSize.
        /// </summary>
        private byte[] RXBuffer;
        private byte[] secondaryBuffer;
        private byte[] fullyParsedData;

        private int posInBuffer;
        private int posInSecondaryBuffer;

        private string _host;
        private string _path;
        private int _port;
        private int _bufferSize;

		public bool SSL
		{
			get { return _ssl; }
			set { _ssl = value; }
		}
		
		/// <summary>
		/// Dictionary.Add throws ArgumentException when the key already exists, so each header name
		/// can be added only once per instance.
		/// </summary>
		internal void addCustomUpgradeHeader(string key, string value)
		{
			customUpgradeHeaders.Add(key, value);
		}

		/// <summary>
		/// Chosen again on every access, not fixed at connect time.
		/// </summary>
		private SocketClient TcpClient
		{
			get {
				if (_ssl) { 
					return sslClient;
				} else {
					return tcpClient;
				}
			}
		}

		#region J_WebSocketOnPongEventHandler

		/// <summary>
		/// The same lock guards pong subscribe and unsubscribe and the invocation in
		/// AddDataToSecondBuffer, so the handler list can't change while it is being called.
		/// </summary>
		Janus.Utils.Sync J_WebSocketOnPongEventHandler_Lock = new Janus.Utils.Sync();
		private J_WebSocketOnPongEventHandler _pongHandlers;

		private event J_WebSocketOnPongEventHandler _OnPong
		{
			add { _pongHandlers += value; }
			remove { _pongHandlers -= value; }
		}
		
		public event J_WebSocketOnPongEventHandler OnPong
		{
			add {
				try {
					J_WebSocketOnPongEventHandler_Lock.Lock();
					_pongHandlers += value;
				} finally {
					J_WebSocketOnPongEventHandler_Lock.Unlock();
				}

			}
			remove {
				try {
					J_WebSocketOnPongEventHandler_Lock.Lock();
					_pongHandlers -= value;
				} finally {
					J_WebSocketOnPongEventHandler_Lock.Unlock();
				}
			}
		}
		
		#endregion

		
        /// <summary>
        /// Forwarded from whichever socket client SSL currently selects; the fallbacks below apply
        /// only when that client is null.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (null != TcpClient) return TcpClient.IsConnected;
                return false;
            }
        }

        public int Port
        {
            get
            {
                if (null != TcpClient) return TcpClient.Port;
                return 0;
            }
        }

        public string RemoteAddress
        {
            get
            {
                if (null != TcpClient) return TcpClient.RemoteAddress;
                return "0.0.0.0";
            }
        }

        public string LocalAddress
        {
            get
            {
                if (null != TcpClient) return TcpClient.LocalAddress;
                return "0.0.0.0";
            }
        }

        /// <summary>
        /// Initialise the socket connection
        /// </summary>
        /// <param name="host">String containing IP Address</param>
        /// <param name="port">TCP/IP port</param>
        public void Initialise(string host, int port, int bufferSize, string path)
        {
            // Only records the settings for a later Connect; nothing is opened or allocated here.
            myDebugger.PrintLine("Initialise ip = " + host + " port = " + port);

            _host = host;
            _port = port;
            _bufferSize = bufferSize;
            _path = path;
        }

        /// <summary>
        /// Handles transport status during the handshake. CONNECTED starts the upgrade and is not
        /// reported yet; any other status is passed on at once.
        /// </summary>
        void pre_negotiated_ConnectionChange(Socket j_Socket, J_SocketStatus clientSocketStatus)
        {
            myDebugger.PrintLine("Pre negotiated ConnectionChange: " + clientSocketStatus);
            if (J_SocketStatus.CONNECTED == clientSocketStatus)
            {
                //The TCP connection is up
                //to upgrade we need to: 
                //GET /path HTTP/1.1
                //Host: DNS?
                //Upgrade: websocket
                //Connection: Upgrade
                //Sec-WebSocket-Key: eg. aduashdiu2yuruhaskhdhasudashdishdf==
                //Origin: null
                //[Sec-WebSocket-Protocol:][Sec-WebSocket-Version: possibly 13][Cookie cookies may be needed to startup the websocket connection][other headers]

                string upgrade_request = "GET " + Path + " HTTP/1.1\r\n";
                // The Host header uses the transport's remote address and port, not the host
                // string given to ConnectTo.
                upgrade_request += "Host: " + RemoteAddress + ":" + Port + "\r\n"; 
                upgrade_request += "Upgrade: websocket" + "\r\n"; 
                upgrade_request += "Connection: Upgrade" + "\r\n";


                // Sixteen random bytes encode to a 24-character Base64 key.
                byte[] negotiate_Key = new byte[16];
                Random r = new Random();
                for (int i = 0; i < 16; i++)
                {
                    negotiate_Key[i] = (byte)(r.Next(0, 256));
                }
                upgrade_request += "Sec-WebSocket-Key: " + Convert.ToBase64String(negotiate_Key) + "\r\n";



                upgrade_request += "Origin: null" + "\r\n"; //this needs to be the browser origin.


                upgrade_request += "Sec-WebSocket-Version: 13" + "\r\n";

				// Custom headers go after the fixed ones and before Cache-Control, each written as
				// "key: value".
				foreach (System.Collections.Generic.KeyValuePair<string,string> kp in customUpgradeHeaders)
				{
					upgrade_request += kp.Key + ": " + kp.Value + "\r\n";
				}
				
                upgrade_request += "Cache-Control: no cache" + "\r\n";
                // The empty line ends the header block; the server needs it before it can answer.
                upgrade_request += "\r\n";

                myDebugger.PrintLine("Upgrade Request: \r\n" + upgrade_request);

                // RXBuffer exists only once ConnectTo has allocated it. It is zeroed before any
                // framed data can arrive; posInBuffer was already reset to 0 there.
                Array.Clear(RXBuffer, 0, RXBuffer.Length);
                // Encoding.ASCII turns any non-ASCII character in a header value into '?'.
                TcpClient.SendData(Encoding.ASCII.GetBytes(upgrade_request));
            }
            else
            {
				//Raise event to up our status
				Raise_SocketStatusChange(this, clientSocketStatus);
				
                // Handlers are unhooked on disconnect, whether or not a status listener exists.
                if (clientSocketStatus == J_SocketStatus.DISCONNECTED)
                {
                    // A DISCONNECTED status during the handshake reports false and removes the
                    // three handshake handlers.
                    if (null != _onConnectionStatusChanged)
                    {
                        _onConnectionStatusChanged(false);
                    }
                    TcpClient.SocketStatusChange -= pre_negotiated_ConnectionChange;
                    TcpClient.DataRX -= pre_negotiated_RX;
                    TcpClient.DataTX -= pre_negotiated_TX;
                }
				
				
            }
        }

        /// <summary>
        /// Gathers the upgrade reply. Nothing happens until the text holds a blank line, so a reply
        /// split over several receives is handled on the receive that completes it.
        /// </summary>
        void pre_negotiated_RX(Socket j_Socket, byte[] theData)
        {
            // ASCII decoding gives one char per byte, so the string lengths below match byte
            // counts.
            pre_negotiated_buffer += Encoding.ASCII.GetString(theData, 0, theData.Length);
            if (pre_negotiated_buffer.Contains("\r\n\r\n"))
            {
                myDebugger.PrintLine("Upgrade Response: \r\n" + pre_negotiated_buffer);
                // The reply is accepted only when it begins exactly with this status line. Any
                // other status, or text before it, takes the refusal branch.
                if (0 == pre_negotiated_buffer.IndexOf("HTTP/1.1 101 Switching Protocols"))
                {
                    TcpClient.SocketStatusChange -= pre_negotiated_ConnectionChange;
                    TcpClient.DataRX -= pre_negotiated_RX;
                    TcpClient.DataTX -= pre_negotiated_TX;

                    // The framed handlers replace the handshake ones before CONNECTED is raised,
                    // so any data arriving from then on is parsed as frames.
                    TcpClient.SocketStatusChange += ConnectionChange;
                    TcpClient.DataRX += RX;
                    TcpClient.DataTX += TX;

					Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);

                    if (null != _onConnectionStatusChanged)
                    {
                        _onConnectionStatusChanged(true);
                    }	

                    // Bytes after the blank line are frames that came in the same receive as the
                    // response; they all lie in this receive, so they go on to the frame parser.
                    int framed = pre_negotiated_buffer.Length - pre_negotiated_buffer.IndexOf("\r\n\r\n") - 4;
                    if (framed > 0)
                    {
                        // Example: a 150-byte receive whose blank line starts at index 139 leaves
                        // 150 - 139 - 4 = 7 bytes; Skip(143) passes those last 7 bytes to RX.
                        RX(j_Socket, theData.Skip(theData.Length - framed).ToArray());
                    }
                }
                else
                {
                    // A refused upgrade ends the connection. The handshake handlers are unhooked
                    // first, so the disconnect is reported once, below.
                    TcpClient.SocketStatusChange -= pre_negotiated_ConnectionChange;
                    TcpClient.DataRX -= pre_negotiated_RX;
                    TcpClient.DataTX -= pre_negotiated_TX;
                    // The transport is closed before DISCONNECTED is raised here.
                    TcpClient.Disconnect();

                    Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);

                    if (null != _onConnectionStatusChanged)
                    {
                        _onConnectionStatusChanged(false);
                    }                    
                }
                // Cleared in both outcomes, so a later connection starts with empty handshake
                // text.
                pre_negotiated_buffer = "";
            }
        }

        /// <summary>
        /// Handshake sends are only logged; Raise_TX is not called for them.
        /// </summary>
        void pre_negotiated_TX(Socket j_Socket, int numberOfBytes)
        {
            myDebugger.PrintLine("Sent: " + numberOfBytes);
        }

        /// <summary>
        /// Handles transport status once the upgrade has succeeded. Every status is passed on;
        /// DISCONNECTED also reports false and unhooks the handlers below.
        /// </summary>
        void ConnectionChange(Socket j_Socket, J_SocketStatus clientSocketStatus)
        {
            myDebugger.PrintLine("ConnectionChange: " + clientSocketStatus);
			Raise_SocketStatusChange(this, clientSocketStatus);
			
            // All handlers, from both phases, are removed so that a later ConnectTo doesn't add
            // duplicate subscriptions, whether or not a status listener exists.
            if (clientSocketStatus == J_SocketStatus.DISCONNECTED)
            {
                if (null != _onConnectionStatusChanged)
                {
                    _onConnectionStatusChanged(false);
                }
                TcpClient.DataRX -= RX;
                TcpClient.DataTX -= TX;

                TcpClient.SocketStatusChange -= ConnectionChange;
                TcpClient.SocketStatusChange -= pre_negotiated_ConnectionChange;
                TcpClient.DataRX -= pre_negotiated_RX;
                TcpClient.DataTX -= pre_negotiated_TX;
            }
            
        }

        /// <summary>
        /// Appends the new bytes after any leftover partial frame, then parses. If they don't fit
        /// in the space left, Array.Copy throws, and the catch disconnects. An exception from the
        /// parse is handled the same way.
        /// </summary>
        void RX(Socket j_Socket, byte[] theData)
        {
            if (theData.Length > 0)
            {
                myDebugger.PrintLine("Received: " + theData.Length + " bytes");

                /********** NEW WAY with proper Secondary buffer *************/
                try
                {
                    Array.Copy(theData, 0, RXBuffer, posInBuffer, theData.Length);
                    posInBuffer += theData.Length;

                    AddDataToSecondBuffer();

                    myDebugger.PrintLine("Bytes in buffer: " + posInBuffer);
                }
                catch (Exception e)
                {
                    myDebugger.PrintLine("Exception doing copy: " + e);
                    TcpClient.Disconnect();
                }
                /********** NEW WAY with proper Secondary buffer *************/

            }
        }

        /// <summary>
        /// Only sends in the framed phase reach Raise_TX, with the byte count of the whole frame.
        /// </summary>
        void TX(Socket j_Socket, int numberOfBytes)
        {
            myDebugger.PrintLine("Sent: " + numberOfBytes + " bytes");
			Raise_TX(this, numberOfBytes);
        }

        /// <summary>
        /// Builds one final text frame, first byte 0x81, with the mask bit set and a fresh random
        /// mask. SendPing and the ping reply overwrite byte 0 afterwards to change the opcode.
        /// </summary>
        byte[] ToWebSocketPacket(byte[] theData)
        {
            byte[] packet_header;
            byte[] packet_mask = new byte[4];

            // packet_header holds the mask bit and the length field, not the first frame byte.
            // Example: a 5-byte payload gives [0x85]; a 300-byte payload gives [0xFE, 0x01, 0x2C].
            if (theData.Length < 126)
            {
                packet_header = new byte[1];
                packet_header[0] = (byte)(128 | theData.Length);
            }
            else if (theData.Length <= 65535)
            {
                packet_header = new byte[3];
                packet_header[0] = 128 | 126;
                packet_header[1] = (byte)(theData.Length >> 8);
                packet_header[2] = (byte)(theData.Length & 0xff);
            }
            else
            {
                // Longer payloads use marker 127 and a 64-bit big-endian length.
                packet_header = new byte[9];
                packet_header[0] = 128 | 127;
                for (int i = 1; i < 9; i++)
                {
                    // The length is widened to long because an int shift by 56 would use only 24;
                    // as a long, the top four bytes come out zero.
                    packet_header[i] = (byte)((long)theData.Length >> (8 * (8 - i)));
                }
            }

            Random r = new Random();
            for (int i = 0; i < 4; i++)
            {
                packet_mask[i] = (byte)(r.Next(0, 256));
            }

            // Total size is 1 + header + 4 + payload; for the 5-byte example that is 1 + 1 + 4 + 5
            // = 11 bytes.
            byte[] tr_packet = new byte[1 + packet_header.Length + packet_mask.Length + theData.Length];
            tr_packet[0] = 128 | 0x01; //finalplustext

            int cur_pos = 1;
            for (int i = 0; i < packet_header.Length; i++, cur_pos++)
            {
                tr_packet[cur_pos] = packet_header[i];
            }
            for (int i = 0; i < packet_mask.Length; i++, cur_pos++)
            {
                tr_packet[cur_pos] = packet_mask[i];
            }
            for (int i = 0; i < theData.Length; i++, cur_pos++)
            {
                // Payload byte i is XORed with mask byte i % 4, which the receiver undoes with the
                // same mask.
                tr_packet[cur_pos] = (byte)(theData[i] ^ packet_mask[i % 4]); //packet
            }

            return tr_packet;
        }

        /// <summary>
        /// Parses as many complete frames as RXBuffer holds, starting at the front. An incomplete
        /// frame consumes nothing: its bytes stay buffered and wait for the next RX call. Each
        /// consumed frame is cut from the front, and the loop repeats while bytes remain.
        /// </summary>
        private void AddDataToSecondBuffer()
        {
            // Message to deliver on this pass. It stays empty for control frames and non-final
            // fragments, so no event fires for them.
            byte[] fin_pkt = new byte[0];
            bool masking = false;
            bool checkAgain = false;

            int packet_length = -1; //initialised wrong for checking, if -1 still then we know we've got to a packet in the stream but
            //it isn't 'done'
            int pos_in_packet = 0;

            do //loop back if there is more messages in the stream once finished processing the first
            {
                checkAgain = false;

                if (0 != posInBuffer) //and have stuff to process
                {
                    //check the first two bytes to determine the type & length of the buffer, then reduce the buffer by the appropriate amount.
                    if ((0 != (RXBuffer[0] >> 4)) && (8 != (RXBuffer[0] >> 4))) //If we've got something other than a Fin Data Packet or a Close Packet, somethings wrong at the sender end.
                    {
                        //Something in the data stream is wrong - close the connection and abandon the Secondary Buffer	
                        posInBuffer = 0;
                        // The top nibble of byte 0 is FIN plus the three reserved bits, and only
                        // 0x0 or 0x8 pass. 0x81 gives 8 and is parsed; 0xC1 gives 12, which drops
                        // the connection and every buffered byte.
                        TcpClient.Disconnect();
                        return;
                    }

                    // With fewer than two bytes, packet_length stays -1 and the pass ends without
                    // consuming anything.
                    if (posInBuffer >= 2)
                    {
                        if (128 == (RXBuffer[1] & 128)) //contains mask
                        {
                            masking = true;
                        }

                        // Example: 0x81 0x05 followed by "Hello" gives length 5 with the payload
                        // at offset 2, so 7 bytes must be buffered.
                        packet_length = RXBuffer[1] & 127;
                        if (packet_length < 126)
                        {
                            pos_in_packet = 2;
                        }
                        else if (126 == packet_length)
                        {
                            // If the 2-byte length hasn't fully arrived, packet_length keeps 126
                            // with offset 0. Fewer than 4 buffered bytes can't cover that, so the
                            // frame waits. Example: 0x7E 0x01 0x00 gives 256 at offset 4.
                            if (posInBuffer >= 4)
                            {
                                packet_length = (RXBuffer[2] << 8);
                                packet_length += RXBuffer[3];
                                pos_in_packet = 4;
                            }
                        }
                        else if (127 == packet_length)
                        {
                            if (posInBuffer >= 10)
                            {
                                long extended_length = 0;
                                // Big-endian: each new byte is shifted in below the earlier ones.
                                for (int b = 2; b < 10; b++)
                                {
                                    extended_length = (extended_length << 8) | RXBuffer[b];
                                }

                                // A value with the top bit set (negative), or one that can't fit
                                // in RXBuffer with its 10-byte header, is refused before the cast
                                // to int.
                                if (extended_length < 0 || extended_length > (RXBuffer.Length - 10))
                                {
                                    //A frame this size can never fit in the receive buffer - close the connection and abandon the buffer
                                    myDebugger.PrintLine("Frame length out of range: " + extended_length);
                                    posInBuffer = 0;
                                    TcpClient.Disconnect();
                                    return;
                                }

                                packet_length = (int)extended_length;
                                pos_in_packet = 10;
                            }
                        }
                    }
                    // The 4-byte mask follows the length field, so the payload starts four bytes
                    // later, and the mask is read back from just before that offset.
                    if (masking)
                    {
                        pos_in_packet += 4;
                    }

                    if (-1 != packet_length)
                    {
                        // A frame is consumed only once its header, mask and full payload are all
                        // buffered.
                        if (posInBuffer >= (packet_length + pos_in_packet))
                        {
                            byte[] pkt_mask = new byte[4];

                            if (masking)
                            {
                                pkt_mask[0] = RXBuffer[pos_in_packet - 4];
                                pkt_mask[1] = RXBuffer[pos_in_packet - 3];
                                pkt_mask[2] = RXBuffer[pos_in_packet - 2];
                                pkt_mask[3] = RXBuffer[pos_in_packet - 1];
                            }

                            // The low nibble of byte 0 is the opcode. Frames with any opcode not
                            // listed are still cut from the buffer, with no other action.
                            switch (RXBuffer[0] & 0x0F)
                            {
                                case 0x00: //CONTINUATION
                                case 0x01: //TXT
                                case 0x02: //BINARY
                                    long i, j, k;


                                    // Example: fragments of 3 and 4 bytes followed by a final
                                    // 5-byte frame give a 12-byte fin_pkt, whose first 7 bytes
                                    // come from secondaryBuffer.
                                    if (128 == ((RXBuffer[0]) & 128)) // FIN BIT Set
                                    {
                                        // We have a full packet.

                                        //Resize secondaryBuffer to accept all packet data.
                                        fin_pkt = new byte[posInSecondaryBuffer + packet_length];

                                        //If secondaryBuffer is not empty, then copy its contents to the full_buffer first.
                                        if (0 != posInSecondaryBuffer)
                                        {
                                            for (i = 0; i < posInSecondaryBuffer; i++)
                                            {
                                                fin_pkt[i] = secondaryBuffer[i];
                                            }
                                        }

                                        //Then copy our buffer on and unmask if needed.
                                        for (i = pos_in_packet, j = posInSecondaryBuffer, k = 0; i < (packet_length + pos_in_packet); i++, j++, k++)
                                        {
                                            fin_pkt[j] = RXBuffer[i]; //packet
                                            if (masking)
                                                fin_pkt[j] = (byte)(fin_pkt[j] ^ pkt_mask[k % 4]);
                                        }

                                        if (0 != posInSecondaryBuffer)
                                            posInSecondaryBuffer = 0;

                                    }
                                    else //Part packet - put on secondary buffer and unmask
                                    {
                                        // Non-final payloads are appended unmasked. The loop stops
                                        // at the end of secondaryBuffer, so bytes beyond
                                        // bufferSize are left out of the message.
                                        for (i = pos_in_packet, k = 0;
                                                i < (packet_length + pos_in_packet) && posInSecondaryBuffer < secondaryBuffer.Length;
                                                i++, posInSecondaryBuffer++, k++)
                                        {
                                            secondaryBuffer[posInSecondaryBuffer] = RXBuffer[i];
                                            if (masking)
                                                secondaryBuffer[posInSecondaryBuffer] = (byte)(secondaryBuffer[posInSecondaryBuffer] ^ pkt_mask[k % 4]);
                                        }
                                    }
                                    break;
                                case 0x08: //Close Request
                                    // The transport is disconnected straight away, and the frame
                                    // is still cut from the buffer below.
                                    TcpClient.Disconnect();
                                    fin_pkt = new byte[0];
                                    break;
                                case 0x09: //PING
                                    // The reply echoes the ping's unmasked payload, and byte 0 is
                                    // replaced with FIN plus opcode 10 (PONG).
                                    fin_pkt = new byte[packet_length];
                                    for (i = 0; i < packet_length; i++)
                                        fin_pkt[i] = (byte)(RXBuffer[pos_in_packet + i] ^ (masking ? pkt_mask[i % 4] : 0));
                                    byte[] pong = ToWebSocketPacket(fin_pkt);
                                    pong[0] = 128 | 10; //FIN PONG
                                    // ToWebSocketPacket masks the reply again with a new random
                                    // mask before it is sent.
                                    TcpClient.SendDataASync(pong);
                                    fin_pkt = new byte[0];
                                    break;
                                case 0x0A: //PONG
                                    try
                                    {
                                        J_WebSocketOnPongEventHandler_Lock.Lock();
                                        // Handlers run while the lock is held, so they are called
                                        // from the receive path and block pong subscribe or
                                        // unsubscribe until they return.
                                        if (null != _pongHandlers)
                                        {
                                            _pongHandlers(this);
                                        }
                                    }
                                    finally
                                    {
                                        J_WebSocketOnPongEventHandler_Lock.Unlock();
                                    }

                                    fin_pkt = new byte[0];
                                    break;
                            }

                            //Shuffle the buffer to cut out the used bits.
                            Array.Copy(RXBuffer, packet_length + pos_in_packet, RXBuffer, 0, posInBuffer - (packet_length + pos_in_packet));
                            // Example: 20 buffered bytes holding a 7-byte frame move the other 13
                            // bytes to the front and leave posInBuffer at 13, so the loop runs
                            // again.
                            posInBuffer -= (packet_length + pos_in_packet);
                            if (0 != posInBuffer)
                                checkAgain = true;
                        }
                    }
                }
                else
                {
                    fin_pkt = new byte[0];
                }

                // Raise_RX fires first, then onReceivedFromNetwork, both given the same array.
                if (0 != fin_pkt.Length)
                {
					Raise_RX(this, fin_pkt);
					
                    if (null != _onReceivedFromNetwork)
                    {
                        _onReceivedFromNetwork(fin_pkt);
                    }		
                    fullyParsedData = new byte[0];
                }
                fin_pkt = new byte[0];
            }
            while (checkAgain);
        }

        /// <summary>
        /// The Port Connect Command
        /// </summary>
        public void Connect()
        {
            // Uses the values stored by Initialise. Without that call the host is null and
            // bufferSize is 0, so the buffers are zero-length.
            ConnectTo(_host, _port, _bufferSize, _path);
        }

        public void ConnectTo(string host, int port, int bufferSize, string path)
        {
            Path = path;
            myDebugger.PrintLine("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");

            // New buffers on every connect discard any partial frames or fragments left from an
            // earlier connection.
            RXBuffer = new byte[bufferSize];
            secondaryBuffer = new byte[bufferSize];

            posInSecondaryBuffer = posInBuffer = 0;

            // The handshake handlers must be subscribed before the transport connects, so that its
            // CONNECTED status starts the upgrade.
            TcpClient.SocketStatusChange += pre_negotiated_ConnectionChange;
            TcpClient.DataRX += pre_negotiated_RX;
            TcpClient.DataTX += pre_negotiated_TX;

            TcpClient.ConnectTo(host, port, bufferSize);
        }

        public void ConnectTo(string host, int port, string path)
        {
            ConnectTo(host, port, DEFAULT_BUFFERSIZE, path);
        }

        /// <summary>
        /// Overloads without a path throw NotImplementedException, because the upgrade request line
        /// needs a path.
        /// </summary>
        public override void ConnectTo(string host, int port)
        {
            throw new NotImplementedException("WebSocket requires you also provide a path to connect to on upgrade");
        }
        public override void ConnectTo(string host, int port, int bufferSize)
        {
            throw new NotImplementedException("WebSocket requires you also provide a path to connect to on upgrade");
        }

        /// <summary>
        /// The Port Disconnect Command
        /// </summary>
        public override void Disconnect()
        {
            myDebugger.PrintLine("Disconnecting: " + RemoteAddress + ":" + Port);
            // Drops any partial handshake reply, so a later connect doesn't treat it as the start
            // of its own reply.
            pre_negotiated_buffer = "";
            TcpClient.Disconnect();
        }

        public override void SendData(byte[] theData)
        {
            // Logs the payload as ASCII text, then sends the same framed bytes asynchronously,
            // just as SendDataASync does.
            myDebugger.PrintLine("To Send:" + Encoding.ASCII.GetString(theData, 0, theData.Length));
            TcpClient.SendDataASync(ToWebSocketPacket(theData));
        }

        public override void SendDataASync(byte[] theData)
        {
            TcpClient.SendDataASync(ToWebSocketPacket(theData));
        }

        public void SendPing()
        {
            // The 4-byte "PING" payload is framed as text, then byte 0 becomes 0x89, which is FIN
            // plus opcode 9.
            byte[] pkt = ToWebSocketPacket(Encoding.ASCII.GetBytes("PING"));
            pkt[0] = 128 | 9;
            TcpClient.SendDataASync(pkt);
        }

        /// <summary>
        /// The ToString() method
        /// </summary>
        /// <returns>A string representation of this object</returns>
        public override string ToString()
        {
            // Reflects the transport's connection state as reported by IsConnected.
            if (IsConnected)
            {
                return LocalAddress + " is connected to " + RemoteAddress + ":" + Port;
            }
            else
            {
                return "Not Connected";
            }
        }

    }
}
