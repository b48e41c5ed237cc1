/*
 * Runs a TCP listener that accepts gate-controller connections, reads framed byte messages from
 * each client asynchronously, and raises OnTagCallback for each card-enter frame. Start binds the
 * listening socket and launches WorkerThread, which blocks in Accept and gives each client a
 * DataObject stored in SocketHashTable. Receives chain BeginReceiveEx, then OnReceiveCallback,
 * then Parse, then BeginReceiveEx again, appending into the same buffer until the peer closes or
 * an error drops it. GateOpen replies on the socket carried in the callback context. Stop signals
 * the worker, closes the listener to unblock Accept, waits for the worker, then closes every
 * client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.IO;

namespace CyleLio.Classes
{
    public class TCPServer
    {
        /// <summary>
        /// Size of each client's receive buffer; BeginReceiveEx only asks for the space left after
        /// the bytes already buffered.
        /// </summary>
        public const int MaxBufferSize = 1024;
        /// <summary>
        /// Parse does nothing until at least this many bytes are buffered, and re-parses leftovers
        /// only while this many remain.
        /// </summary>
        public const int ParseMinSize = 10;
        /// <summary>
        /// Framing bytes around the data: STX, command, length, the byte before ETX, and ETX, so a
        /// whole frame is ParseMinHeader plus the length byte's value.
        /// </summary>
        public const int ParseMinHeader = 5;
        /// <summary>
        /// Number of tag bytes copied from the card-enter data after the gate byte and decoded as
        /// ASCII.
        /// </summary>
        public const int ParseTagIDLength = 10;
        public const int DefaultPort = 6200;

        /// <summary>
        /// Fixed frames written by GateOpen: the first pair is used when bIsEnter is true, the
        /// second pair otherwise.
        /// </summary>
        readonly byte[] GateOneOpen = new byte[] { 0x02, 0x41, 0x01, 0x01, 0x43, 0x03 };
        readonly byte[] GateOneClose = new byte[] { 0x02, 0x41, 0x01, 0x00, 0x42, 0x03 };
        readonly byte[] GateTwoOpen = new byte[] { 0x02, 0x42, 0x01, 0x01, 0x44, 0x03 };
        readonly byte[] GateTwoClose = new byte[] { 0x02, 0x42, 0x01, 0x00, 0x43, 0x03 };

        const byte STX = 0x02;
        const byte ETX = 0x03;

        const byte CMD_CARD_ENTER = 0x01;

        private Thread MainThread;
        private Socket Listener = null;

        private int Port = DefaultPort;
        /// <summary>
        /// Checked by WorkerThread between accepts; Start resets it and Stop sets it.
        /// </summary>
        private ManualResetEvent ThreadStopRequest = new ManualResetEvent(false);
        /// <summary>
        /// Starts signalled so that Stop's wait returns at once when no worker has reset it.
        /// </summary>
        private ManualResetEvent ThreadStopped = new ManualResetEvent(true);

        /// <summary>
        /// Maps each client Socket to its DataObject; it is synchronized because the accept thread
        /// adds entries while receive callbacks remove them on other threads.
        /// </summary>
        public Hashtable SocketHashTable = Hashtable.Synchronized(new Hashtable());

        public delegate Boolean OnTagCallbackDelegate(int nGateNumber, string strTagID, object objContext);
        public OnTagCallbackDelegate OnTagCallback { get; set; }
        /// <summary>
        /// Returns true when no handler is set, otherwise the handler's result; Parse does not look
        /// at the return value.
        /// </summary>
        public Boolean OnTagCallbackMethod(int nGateNumber, string strTagID, object objContext)
        {
            if (null == OnTagCallback)
                return true;

            return OnTagCallback(nGateNumber, strTagID, objContext);
        }

        /// <summary>
        /// Consumes complete frames from the front of objData.Buffer and recurses over what is
        /// left; an incomplete frame stays buffered for the next receive. It returns true on every
        /// path that does not throw.
        /// </summary>
        public Boolean Parse(DataObject objData)
        {
            // Fewer than ParseMinSize bytes: the buffer is left as is until more data arrives.
            if (ParseMinSize > objData.Length)
            {
            }
            else
            {
                int nPos = 0;
                byte uSTX;
                byte uETX;
                int nCmd = 0;
                int nLen = 0;

                uSTX = objData.Buffer[nPos++];
                if (STX != uSTX)
                {
                    // OnReceiveCallback catches this and drops the connection.
                    throw new TCPServerException("Invalid protocol. (First char STX only.)", 100);
                }
                nCmd = objData.Buffer[nPos++];
                nLen = objData.Buffer[nPos++];

                // Frame not fully received yet: with a length byte of 14 the frame needs 19 bytes,
                // so 12 buffered bytes return here untouched.
                if (objData.Length < (ParseMinHeader + nLen))
                {
                    return true;
                }

                byte[] uData = null;
                if (0 < nLen)
                {
                    uData = new byte[nLen];
                    Array.Copy(objData.Buffer, nPos, uData, 0, nLen);
                    nPos += nLen;
                }

                // Steps over the byte before ETX so that nPos lands on ETX.
                byte uDumyChkSum = objData.Buffer[nPos++];

                uETX = objData.Buffer[nPos++];
                if (ETX != uETX)
                {
                    throw new TCPServerException("Invalid protocol. (Final char ETX only.)", 100);
                }

                if (CMD_CARD_ENTER == nCmd)
                {
                    // Card-enter data is a gate byte followed by ParseTagIDLength tag bytes; at
                    // least 14 data bytes are required, though only the first 11 are read.
                    if (14 <= nLen)
                    {
                        int nGateNumber = uData[0];
                        byte[] uTagID = new byte[ParseTagIDLength];
                        Array.Copy(uData, 1, uTagID, 0, ParseTagIDLength);
                        string strTagID = Encoding.ASCII.GetString(uTagID);

                        Log.Write(string.Format("[TCPServer::Parse] CMD::CardEnter. (Gate: {0}, TagID: {1})", nGateNumber, strTagID));

                        // objData is passed as the context so a handler can hand it to GateOpen
                        // and reply on the same socket.
                        OnTagCallbackMethod(nGateNumber, strTagID, objData);
                    }
                    else
                    {
                        Log.Write(string.Format("[TCPServer::Parse] CMD::CardEnter parse failed. (DataLen: {0}, Data:{1})", nLen, uData));
                    }
                }

                // Shifts the bytes after this frame to the buffer start: with 25 bytes buffered
                // and a 19-byte frame, nPos is 19 and Length becomes 6.
                Array.Copy(objData.Buffer, nPos, objData.Buffer, 0, MaxBufferSize - nPos);
                objData.Length -= nPos;

                // Six leftover bytes are below ParseMinSize, so they wait; ten or more are parsed
                // at once.
                if (ParseMinSize <= objData.Length)
                {
                    return Parse(objData);
                }
            }

            return true;
        }

        /// <summary>
        /// Completion handler for BeginReceiveEx. Each of its three stages (end receive, parse,
        /// re-arm) drops the client through RemoveSocket if it fails.
        /// </summary>
        public void OnReceiveCallback(IAsyncResult ar)
        {
            DataObject objData = ar.AsyncState as DataObject;
            Socket client = objData.Socket;

            try
            {
                int nLen = client.EndReceive(ar);
                // Length grows before the zero check; a zero-byte read means the peer closed the
                // connection.
                objData.Length += nLen;
                if (0 == nLen)
                {
                    Log.Write(string.Format("[TCPServer::OnReceiveCallback] Connection closed. ({0})", client.RemoteEndPoint.ToString()));
                    RemoveSocket(client);
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("[TCPServer::OnReceiveCallback] EndReceive failed. ({0})", ex.ToString()));
                RemoveSocket(client);
                return;
            }

            try
            {
                Parse(objData);
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("[TCPServer::OnReceiveCallback] Parse failed. ({0})", ex.ToString()));
                RemoveSocket(client);
                return;
            }

            try
            {
                // Re-arms the receive, appending after any leftover partial frame.
                BeginReceiveEx(objData);
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("[TCPServer::OnReceiveCallback] EndReceive failed. ({0})", ex.ToString()));
                RemoveSocket(client);
            }
        }

        /// <summary>
        /// Accept loop run on MainThread. It leaves the loop when Accept throws, which also happens
        /// when StopListen closes Listener during Stop.
        /// </summary>
        public void WorkerThread(object objContext)
        {
            Socket hClient = null;

            ThreadStopped.Reset();
            Log.Write(string.Format("[TCPServer::WorkerThread] Worker Thread Begin."));
            // Checked only between accepts; a blocked Accept is interrupted by closing the
            // listener, not by this event.
            while (false == ThreadStopRequest.WaitOne(0))
            {
                hClient = null;

                try
                {
                    Log.Write(string.Format("[TCPServer::WorkerThread] Trying Accept."));
                    hClient = Listener.Accept();
                    Log.Write(string.Format("[TCPServer::WorkerThread] Accept Ok. ({0})", hClient.RemoteEndPoint.ToString()));

                    if (null == hClient)
                    {
                        Log.Write(string.Format("[TCPServer::WorkerThread] Accept error. Socket is null."));
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format("[TCPServer::WorkerThread] Accept failed. ({0})", ex.ToString()));
                    break;
                }

                try
                {
                    Log.Write(string.Format("[TCPServer::WorkerThread] Trying BeginReceive...", hClient.RemoteEndPoint.ToString()));

                    DataObject objData = new DataObject();
                    objData.TCPServer = this;
                    objData.Socket = hClient;
                    objData.Buffer = new byte[MaxBufferSize];
                    objData.Length = 0;

                    // Registered before the first receive so a callback that fails immediately
                    // finds the entry to remove.
                    SocketHashTable.Add(hClient, objData);
                    
                    BeginReceiveEx(objData);

                    Log.Write(string.Format("[TCPServer::WorkerThread] BeginReceived Ok.", hClient.RemoteEndPoint.ToString()));
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format("[TCPServer::WorkerThread] BeginReceive failed. {0}", ex.ToString()));
                }
            }
            // Closes the listener if the loop ended on its own; if Stop already closed it, the
            // exchange yields null and nothing is done.
            StopListen();
            Log.Write(string.Format("[TCPServer::WorkerThread] Worker Thread End."));
            // Releases Stop, which waits on this event before closing the client sockets.
            ThreadStopped.Set();
        }

        /// <summary>
        /// Removes the socket from the table, then closes it, swallowing errors so that one bad
        /// socket does not stop Stop's loop.
        /// </summary>
        private void RemoveSocket(Socket hSocket)
        {
            string strRemoteEndPoint = "";

            if (null == hSocket)
                return;

            SocketHashTable.Remove(hSocket);

            // The endpoint is read before Close because RemoteEndPoint throws on a closed socket.
            try { strRemoteEndPoint = hSocket.RemoteEndPoint.ToString(); }
            catch (Exception) { }

            try { hSocket.Close(); }
            catch (Exception) { }

            Log.Write(string.Format("[TCPServer::OnReceiveCallback] Disconnected. ({0})", strRemoteEndPoint));
        }

        private void BeginReceiveEx(DataObject objData)
        {
            // Receives into the buffer at offset Length, for at most the bytes still free, with
            // objData as the state for OnReceiveCallback.
            objData.Socket.BeginReceive(objData.Buffer, objData.Length, objData.Buffer.Length - objData.Length, SocketFlags.None, new AsyncCallback(OnReceiveCallback), objData);
        }

        /// <summary>
        /// Sends an open frame, waits, then sends the matching close frame on the context's socket;
        /// it only logs and returns if the context is not a DataObject.
        /// </summary>
        public void GateOpen(Boolean bIsEnter, object objContext)
        {
            if (false == (objContext is DataObject))
            {
                Log.Write(string.Format("[TCPServer::GateOpen] Invalid context object."));
                return;
            }

            byte[] uOpenCommand = null;
            byte[] uCloseCommand = null;

            DataObject objData = objContext as DataObject;

            if (true == bIsEnter)
            {
                uOpenCommand = GateOneOpen;
                uCloseCommand = GateOneClose;
            }
            else
            {
                uOpenCommand = GateTwoOpen;
                uCloseCommand = GateTwoClose;
            }

            try
            {
                objData.Socket.Send(uOpenCommand);
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("[TCPServer::GateOpen] Gate open failed."));
                Log.Write(string.Format("[TCPServer::GateOpen] {0}", ex.ToString()));
                return;
            }

            // The 500 ms pause blocks the caller; when called from a tag handler, this is the
            // receive callback's thread.
            Thread.Sleep(500);

            try
            {
                objData.Socket.Send(uCloseCommand);
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("[TCPServer::GateOpen] Gate close failed."));
                Log.Write(string.Format("[TCPServer::GateOpen] {0}", ex.ToString()));
            }
        }

        private void StopListen()
        {
            // The atomic swap lets Stop and WorkerThread both call this while only the first one
            // closes the socket.
            Socket hListener = Interlocked.Exchange(ref Listener, null);
            if (null != hListener)
            {
                hListener.Close();
            }
        }

        /// <summary>
        /// Binds on every IPv4 address with a backlog of 5. On failure it logs and returns false
        /// with no thread started, and Listener is set only after a successful bind.
        /// </summary>
        public Boolean Start(int nPort = DefaultPort)
        {
            try
            {
                Socket tmpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, nPort);

                tmpSocket.Bind(localEndPoint);
                tmpSocket.Listen(5);

                Port = nPort;
                Listener = tmpSocket;
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("[TCPServer::Start] Start failed. {0}", ex.ToString()));
                return false;
            }

            ThreadStopRequest.Reset();
            MainThread = new Thread(new ParameterizedThreadStart(WorkerThread));
            MainThread.Start(this);            

            return true;
        }

        /// <summary>
        /// The order matters: request the stop, close the listener to break Accept, wait for the
        /// worker, then close the clients.
        /// </summary>
        public Boolean Stop()
        {
            ThreadStopRequest.Set();

            StopListen();

            ThreadStopped.WaitOne();

            // The keys are copied first because RemoveSocket changes the table while it is being
            // walked.
            foreach (Socket hSocket in new ArrayList(SocketHashTable.Keys))
                RemoveSocket(hSocket);

            return true;
        }

        
    }
    
    public class TCPServerException : Exception
    {
        /// <summary>
        /// Holds the message text; the base Exception message is not set from strMsg.
        /// </summary>
        public string ErrorMessage { get; set; }
        public int ErrorCode { get; set; }

        /// <summary>
        /// When strMsg contains double quotes, only the text between the first and the last quote
        /// is kept, so a message a "b" c is stored as b.
        /// </summary>
        public TCPServerException(string strMsg, int nCode)
        {
            string strPattern = "(\")(.*)(\")";
            Match match = Regex.Match(strMsg, strPattern);
            if (match.Success && 4 == match.Groups.Count)
            {
                strMsg = match.Groups[2].Value;
            }

            ErrorMessage = strMsg;
            ErrorCode = nCode;
        }

        public override string ToString()
        {
            // Format used when OnReceiveCallback logs a parse failure.
            return string.Format("Code: {0}, Message: {1}", ErrorCode, ErrorMessage);
        }
    }
}
