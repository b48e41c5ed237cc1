/*
 * Reads framed messages from a serial reader into one shared 1024-byte buffer, reports card tags
 * to OnTagCallback, and drives two gates by writing fixed frames. Start creates the port and the
 * COMDataObject context, then hooks OnReceiveCallback to DataReceived. Each event appends bytes at
 * Length and calls Parse, which consumes one complete frame, shifts the rest to the front and
 * recurses while six or more bytes remain. The context is handed to the tag callback so a handler
 * can pass it back to GateOpen, which writes an open frame, sleeps GateInterval milliseconds, then
 * writes the close frame.
 */
using System;
using System.IO.Ports;
using System.Text;

namespace CyleLio.Classes
{
    /// <summary>
    /// Receive state shared by the DataReceived handler and Parse: Buffer holds unparsed bytes
    /// starting at index 0, and Length counts how many of them are valid.
    /// </summary>
    public class COMDataObject
    {
        public COMServer  COMServer             { set; get; }
        public SerialPort SerialPort            { set; get; }
        public byte[]     Buffer                { set; get; }
        public int        Length                { set; get; }
    }

    public class COMServer
    {
        public delegate bool OnTagCallbackDelegate(int nGateNumber, string strTagID, object objContext);

        readonly byte[] GateOneOpen         = new byte[] { 0x02, 0x41, 0x01, 0x01, 0x43, 0x03 }; //1번 OPEN
        readonly byte[] GateOneClose        = new byte[] { 0x02, 0x41, 0x01, 0x00, 0x42, 0x03 }; //1번 Close
        readonly byte[] GateTwoOpen         = new byte[] { 0x02, 0x42, 0x01, 0x01, 0x44, 0x03 }; //2번 OPEN
        readonly byte[] GateTwoClose        = new byte[] { 0x02, 0x42, 0x01, 0x00, 0x43, 0x03 }; //2번 Close

        /// <summary>
        /// Parse starts only once ParseMinSize bytes are buffered, so a frame of exactly
        /// ParseMinHeader bytes (STX, CMD, length, CRC, ETX, no data) stays buffered until more
        /// bytes arrive. ParseTagIDLength is how many data bytes become the tag string.
        /// </summary>
        public const int MaxBufferSize      = 1024;
        public const int ParseMinSize       = 6;
        public const int ParseMinHeader     = 5;
        public const int ParseTagIDLength  = 10;

        public const int DefaultPort        = 8;
        public const int DefaultBaudRate    = 19200;
        public const int DefaultGateInterval= 500;

        const byte STX                      = 0x02;
        const byte ETX                      = 0x03;
        /// <summary>
        /// Enter and leave frames have no extra byte after CMD; every other command is read with
        /// one extra byte before the length.
        /// </summary>
        const byte CMD_CARD_ENTER           = 0x01;
        const byte CMD_CARD_LEAVE           = 0x02;

        //-------------------------------------------------------------------
        //  Fields
        //-------------------------------------------------------------------
        public bool IsDebug { set; get; }

        private int Port            = DefaultPort;
        private int BaudRate        = DefaultBaudRate;
        private int GateInterval    = DefaultGateInterval;

        /// <summary>
        /// hListen is the open port that Stop closes; hContext is the receive state that
        /// OnReceiveCallback reads into.
        /// </summary>
        private SerialPort hListen  = null;
        private COMDataObject hContext  = null;

        public  OnTagCallbackDelegate OnTagCallback { set; get; }
        //-------------------------------------------------------------------
        public bool OnTagCallbackMethod(int nGateNumber, string strTagID, object objContext)
        {
            // With no handler assigned, the tag still counts as handled and true is returned;
            // Parse ignores this result either way.
            if (null != OnTagCallback)
                return OnTagCallback.Invoke(nGateNumber, strTagID, objContext);

            return true;
        }
        /// <summary>
        /// Frame layout: STX, CMD, an extra byte unless CMD is enter or leave, a length byte N, N
        /// data bytes, a CRC byte, then ETX. Returns true when the frame is incomplete or consumed
        /// and false on a CRC mismatch; a bad STX or ETX clears the buffer and throws. Example: an
        /// enter frame with 14 data bytes is 19 bytes and parses once Length reaches 5+0+14 = 19.
        /// </summary>
        public bool Parse(COMDataObject objData)
        {
            if (ParseMinSize <= objData.Length)
            {
                int nParseIndex     = 0;
                int nCMD            = 0;
                int nDataLength     = 0;
                int nOptionCRC      = 0;

                //Protocol header
                if(STX != objData.Buffer[nParseIndex++])
                {
                    if(IsDebug)
                        Log.Write(string.Format("[COMServer::Parse] STX - Index: {0},  CurrLen: {1}, RawData: {2}", nParseIndex, hContext.Length, BitConverter.ToString(hContext.Buffer)));
                    // Clearing before throwing makes the next read start from an empty buffer,
                    // instead of failing on the same leading byte every time.
                    ResetContext(objData);
                    throw new COMServerException("Invalid protocol. (First char STX only.)", 100);
                }

                nCMD = objData.Buffer[nParseIndex++];
                if(CMD_CARD_ENTER == nCMD || CMD_CARD_LEAVE == nCMD)
                    nOptionCRC          = 0;
                else
                {
                    // The extra byte is skipped, but nOptionCRC still counts it in the
                    // completeness check and the CRC sum.
                    nOptionCRC = 1;
                    nParseIndex++;
                }

                //Data length
                nDataLength             = objData.Buffer[nParseIndex++]; //Max 255
                // The whole frame has not arrived yet, so the buffer is left untouched until the
                // next DataReceived.
                if(objData.Length < (ParseMinHeader + nOptionCRC + nDataLength))
                    return true;

                //Data
                byte[] arrData = null;
                if(0 < nDataLength)
                {
                    arrData = new byte[nDataLength];
                    Array.Copy(objData.Buffer, nParseIndex, arrData, 0, nDataLength);
                    nParseIndex += nDataLength;
                }

                //Option CRC
                byte nLocalCRC      = 0;

                byte nRemoteCRC     = objData.Buffer[nParseIndex++];
                // The CRC is the byte sum, wrapping mod 256, of CMD, any extra byte, the length
                // and the data; for the 19-byte enter frame that is 16 bytes starting at index 1.
                int nCrcIndex       = nDataLength + 2 + nOptionCRC;
                for (int i = 0; i < nCrcIndex; i++)
                    nLocalCRC += objData.Buffer[i + 1];

                if(nLocalCRC != nRemoteCRC)
                {
                    Log.Write(string.Format("[COMServer::Parse] CRC Error - LocalCRC: {0}, RemoteCRC: {1}, Index: {2}, CurrLen: {3}, RawData: {4}", nLocalCRC, nRemoteCRC, nParseIndex, hContext.Length, BitConverter.ToString(hContext.Buffer)));
                    // A mismatch drops the whole buffer, including any later frames already
                    // received, and returns false without throwing.
                    ResetContext(objData);
                    return false;
                }

                //Protocol tail
                if(ETX != objData.Buffer[nParseIndex++])
                {
                    if(IsDebug)
                        Log.Write(string.Format("[COMServer::Parse] ETX - Index: {0},  CurrLen: {1}, RawData: {2}", nParseIndex, hContext.Length, BitConverter.ToString(hContext.Buffer)));
                    ResetContext(objData);
                    throw new COMServerException("Invalid protocol. (Final char ETX only.)", 100);
                }

                //Callback
                if(CMD_CARD_ENTER == nCMD || CMD_CARD_LEAVE == nCMD)
                {
                    // The tag is data bytes 1 through 10 read as ASCII, but any length under 14 is
                    // rejected. CMD_CARD_ENTER reports gate 1 and CMD_CARD_LEAVE reports gate 2.
                    // Frames with other commands are consumed without a callback.
                    if(14 <= nDataLength)
                    {
                        int nGateNumber = (CMD_CARD_ENTER == nCMD) ? 1 : 2;

                        var buf = new byte[ParseTagIDLength];
                        Array.Copy(arrData, 1, buf, 0, ParseTagIDLength);
                        string strTagID = Encoding.ASCII.GetString(buf);
                        Log.Write(string.Format("[COMServer::Parse] CMD::CardEnter. (Gate: {0}, TagID: {1})", nGateNumber, strTagID));

                        //Callback
                        OnTagCallbackMethod(nGateNumber, strTagID, objData);
                    }
                    else
                        Log.Write(string.Format("[COMServer::Parse] CMD::CardEnter parse failed. (DataLen: {0}, Data:{1})", nDataLength, (null == arrData) ? "" : arrData.ToString()));
                }

                //Data Shift
                if(IsDebug)
                    Log.Write(string.Format("[COMServer::Parse] Before Shift - Index: {0},  CurrLen: {1}, RawData: {2}", nParseIndex, hContext.Length, BitConverter.ToString(hContext.Buffer)));

                // Moves the bytes after the consumed frame to index 0. Bytes past the new Length
                // are stale; only Length marks the end of valid data. Example: 25 buffered bytes
                // minus a 19-byte frame leaves Length 6, enough to recurse.
                Array.Copy(objData.Buffer, nParseIndex, objData.Buffer, 0, MaxBufferSize - nParseIndex);
                objData.Length -= nParseIndex;

                if(IsDebug)
                    Log.Write(string.Format("[COMServer::Parse] After Shift - Index: {0},  CurrLen: {1}, RawData: {2}", nParseIndex, hContext.Length, BitConverter.ToString(hContext.Buffer)));

                //RemainBuffer
                if(ParseMinSize <= objData.Length)
                    return Parse(objData);
            }

            return true;
        }
        /// <summary>
        /// A null context or buffer is ignored; otherwise the buffer is zeroed and Length is reset
        /// so reception restarts at index 0.
        /// </summary>
        private void ResetContext(COMDataObject objContext)
        {
            if(null == objContext)
                return;

            if(null == objContext.Buffer)
                return;

            Array.Clear(objContext.Buffer, 0, objContext.Buffer.Length);
            objContext.Length       = 0;
        }
        /// <summary>
        /// Handler for SerialPort.DataReceived: reads what is available into the free space after
        /// Length, then parses. Read and parse errors are logged here and not rethrown.
        /// </summary>
        public void OnReceiveCallback(object sender, SerialDataReceivedEventArgs e)
        {
            //  Receive
            int nRead   = 0;
            try
            {
                // The count is the space left in the 1024-byte buffer, so bytes not yet parsed
                // below Length are never overwritten.
                nRead = hContext.SerialPort.Read(hContext.Buffer, hContext.Length, MaxBufferSize - hContext.Length);
                if(0 == nRead)
                {
                    Log.Write(string.Format("[COMServer::OnReceiveCallback] 0 bytes received. ({0})", nRead));
                    return;
                }
                hContext.Length += nRead;

                if(IsDebug)
                    Log.Write(string.Format("[COMServer::OnReceiveCallback] ByteToRead: {0}, CurrLen: {1}, RawData: {2}", nRead, hContext.Length, BitConverter.ToString(hContext.Buffer)));
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("[COMServer::OnReceiveCallback] Read failed. ({0})", ex.ToString()));
                return;
            }

            //  Parse
            try
            {
                Parse(hContext);
            }
            catch(Exception ex)
            {
                Log.Write(string.Format("[COMServer::OnReceiveCallback] Parse failed. ({0})", ex.ToString()));
            }
        }
        /// <summary>
        /// objContext must be the COMDataObject that Parse handed to the tag callback, since the
        /// port to write to comes from it. Enter uses the gate one frames, leave the gate two
        /// frames, and if the open write fails no close frame is sent.
        /// </summary>
        public void GateOpen(bool bIsEnter, object objContext)
        {
            if( false == (objContext is COMDataObject))
            {
                Log.Write(string.Format("[COMServer::GateOpen] Invalid context object."));
                return;
            }

            byte[] arrGateOpen  = null;
            byte[] arrGateClose = null;
            COMDataObject objData = objContext as COMDataObject;

            if (bIsEnter)
            {
                arrGateOpen     = GateOneOpen;
                arrGateClose    = GateOneClose;
            }
            else
            {
                arrGateOpen     = GateTwoOpen;
                arrGateClose    = GateTwoClose;
            }

            try
            {
                objData.SerialPort.Write(arrGateOpen, 0, arrGateOpen.Length);
            }
            catch(Exception ex)
            {
                Log.Write(string.Format("[COMServer::GateOpen] Gate open failed."));
                Log.Write(string.Format("[COMServer::GateOpen] {0}", ex.ToString()));
                return;
            }

            // Blocks the calling thread for GateInterval milliseconds (500 by default). When
            // GateOpen is called from the tag callback, this also holds up the receive handler
            // that is running Parse.
            System.Threading.Thread.Sleep(GateInterval);

            try
            {
                objData.SerialPort.Write(arrGateClose, 0, arrGateClose.Length);
            }
            catch(Exception ex)
            {
                Log.Write(string.Format("[COMServer::GateOpen] Gate close failed."));
                Log.Write(string.Format("[COMServer::GateOpen] {0}", ex.ToString()));
            }
        }
        public bool Start(int nPort=DefaultPort, int nBaudRate=DefaultBaudRate, int nGateInterval = DefaultGateInterval)
        {
            try
            {
                SerialPort hSerialPort = new SerialPort();
                hSerialPort.PortName    = String.Format("COM{0}", nPort);
                hSerialPort.BaudRate    = nBaudRate;
                hSerialPort.DataBits    = 8;
                hSerialPort.Parity      = Parity.None;
                hSerialPort.StopBits    = StopBits.One;
                hSerialPort.ReadTimeout = 1000; //1sec
                hSerialPort.WriteTimeout= 1000; //1sec

                hContext                = new COMDataObject();
                hContext.COMServer      = this;
                hContext.SerialPort     = hSerialPort;
                hContext.Buffer         = new byte[MaxBufferSize];
                hContext.Length         = 0;

                hSerialPort.DataReceived += new SerialDataReceivedEventHandler(OnReceiveCallback);
                hSerialPort.Open();

                if (false == hSerialPort.IsOpen)
                {
                    Log.Write(string.Format("[COMServer::Start] Open failed. (Port: {0}, BaudRate:{1})", hSerialPort.PortName, hSerialPort.BaudRate));
                    return false;
                }
                
                Log.Write(string.Format("[COMServer::Start] Opened. (Port: {0}, BaudRate:{1})", hSerialPort.PortName, hSerialPort.BaudRate));

                // The settings and hListen are stored only after a successful open;
                // OnReceiveCallback reads through hContext, which is set before Open.
                Port            = nPort;
                BaudRate        = nBaudRate;
                GateInterval    = nGateInterval;
                hListen         = hSerialPort;
            }
            catch(Exception ex)
            {
                Log.Write(string.Format("[COMServer::Start] Start failed. {0}", ex.ToString()));
                return false;
            }

            return true;
        }
        /// <summary>
        /// Closes the port if it is open and forgets it. hContext is kept, and calling Stop with
        /// nothing started still logs and returns true.
        /// </summary>
        public bool Stop()
        {
            var hSerialPort = hListen;
            if (null != hSerialPort)
            {
                if(hSerialPort.IsOpen)
                    hSerialPort.Close();

                hListen = null;
            }

            Log.Write(string.Format("[COMServer::Start] Closed."));
            return true;
        }
    }

    public class COMServerException : Exception
    {
        public string ErrorMessage  { set; get; }
        public int    ErrorCode     { set; get; }

        /// <summary>
        /// When the message contains double quotes, only the text between the first and the last
        /// quote is kept, because .* is greedy: Bad "a" and "b" becomes a" and "b. The base
        /// Exception message is not set; ErrorMessage and ToString carry the text.
        /// </summary>
        public COMServerException(string strMsg, int nCode)
        {
            string findPattern = "(\")(.*)(\")";
            var match = System.Text.RegularExpressions.Regex.Match(strMsg, findPattern, System.Text.RegularExpressions.RegexOptions.None);
            if (true == match.Success && 4 == match.Groups.Count)
            {
                strMsg = match.Groups[2].Value;
            }

            this.ErrorMessage   = strMsg;
            this.ErrorCode      = nCode;
        }
        public override string ToString()
        {
            return String.Format("Code: {0}, Message: {1}", ErrorCode, ErrorMessage);
        }
    }
}
