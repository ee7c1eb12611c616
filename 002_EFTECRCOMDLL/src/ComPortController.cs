/*
 * Talks to a serial device in one of three framing modes chosen at construction (A8, SPECTRA,
 * PAX). portOpen creates the single SerialPort field that every other method uses. SerialWrite
 * frames a message for the mode, sends it and waits for a one-byte acknowledgement, resending up
 * to three times. SerialRead polls about once a second through SerialReadSingle, which gathers
 * waiting bytes and validates them by MD5 prefix (A8) or XOR LRC (the other two). It answers with
 * sendACK or sendNAK, and on a bad frame starts a shorter nested SerialRead. Logging goes through
 * the static Debug class, whose on/off flag all instances share.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using EFTECRCOMDLL;

namespace EFTECRCOMDLL
{

    /// <summary>
    /// COM activation uses the parameterless constructor, so COM callers always get logging on, the
    /// C:/LOG/ folder and A8 mode, and reach only the members declared on IComPortController.
    /// </summary>
    [Guid("62090150-380A-4305-83E5-9B53714F913D")]
    [ComVisible(true)]
    public class ComPortController : IComPortController
    {
        /// <summary>
        /// Null until portOpen runs; replaced by each portOpen, and closed by portClose or the
        /// finalizer.
        /// </summary>
        private SerialPort serialPort;
        /// <summary>
        /// Set once in constructorHelper; selects the framing in SerialWrite, the acknowledgement
        /// bytes in readACK, sendACK and sendNAK, and the validation in SerialReadSingle.
        /// </summary>
        private int device_mode;

        public ComPortController()
        {
            // Logging on, folder C:/LOG/, and device A8 through constructorHelper's default.
            constructorHelper(true,"C:/LOG/");
        }

        public ComPortController(bool debugLog = true, String path = "C:/LOG/", int device = A8)
        {
            constructorHelper(debugLog, path: path, device: device);
        }

        /// <summary>
        /// Sets the shared Debug flag, drops any port reference, picks device_mode and, when
        /// logging is on, opens the log file for the current day.
        /// </summary>
        public void constructorHelper(bool debugLog, string path, int device = A8)
        {

            // Debug.Enabled is static, so the flag from the most recent construction applies to
            // every instance.
            Debug.Enabled = debugLog;
            serialPort = null;
            // The check admits -1 through PAX (2). The value -1 passes but matches no case in the
            // mode switches, so nothing is framed or acknowledged in that mode; any other value
            // falls back to A8.
            if (device < -1 || device > PAX)
            {
                device_mode = A8;
            }
            else
            {
                device_mode = device;
            }

            if (Debug.Enabled)
            {
                // The date is taken once here, so an instance running past midnight keeps writing
                // to the file of the day it was created unless another construction reopens the
                // log.
                String logfileName = DateTime.Now.ToString("yyyy_MM_dd") + ".LOG";
                Debug.Enabled = debugLog;
                // DebugOn turns Enabled back on, and Open turns it off again if the file cannot be
                // written after its retries.
                Debug.DebugOn(logfileName, path);
                // Reads the file version from the assembly file that holds this class.
                FileVersionInfo myFileVersionInfo =
                    FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                Debug.WriteLine("EFTECRCOMDLL " + myFileVersionInfo.FileVersion);
            }
        }

        /// <summary>
        /// Runs only at garbage collection, so a port left open without portClose stays open until
        /// then.
        /// </summary>
        ~ComPortController()
        {
            if (serialPort != null)
            {
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }

                serialPort = null;
            }
        }

        /// <summary>
        /// Returns 32 uppercase hex characters of the MD5 of the UTF-8 bytes. checkMD5 compares
        /// with this exact casing, so a lowercase hash from the device does not match.
        /// </summary>
        private static String CalculateMD5Hash(String input)
        {
            MD5 md5 = MD5.Create();
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
                sb.Append(hash[i].ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Expects '@' + 32-hex MD5 + a payload starting with '{', where the hash covers the
        /// payload only. It walks back from the end: the last '@' marks a candidate, and the hash
        /// is recomputed over that candidate's text from its first '{'. On a mismatch the candidate
        /// is cut off and the previous '@' is tried, for at most four candidates. Returns the
        /// payload, or null when no candidate matches, no '@' is left, or a candidate has no '{'
        /// (Substring(-1) throws and the catch returns null).
        /// </summary>
        private string checkMD5(string respString)
        {
            try
            {
                Debug.WriteLine("[checkMD5] respString:" + respString);

                for (int i = 0; i < 4; i++)
                {
                    var id = respString.LastIndexOf('@');
                    if (id == -1)
                        return null;

                    String md5 = respString.Substring(id);
                    String sPayload = (md5.Substring(md5.IndexOf('{')));
                    String payload = sPayload;
                    // The rebuilt frame must equal the whole candidate, so any character between
                    // the hash and '{' makes it fail.
                    sPayload = "@" + CalculateMD5Hash(sPayload) + sPayload;

                    if (md5.Equals(sPayload))
                    {
                        Debug.WriteLine("[checkMD5] Return:" + payload);
                        return payload;
                    }
                    // Drops the rejected candidate so the next LastIndexOf finds an earlier '@'.
                    // For example, "@H{a}@00{b}" fails on "@00{b}", is cut to "@H{a}", and that
                    // succeeds when H is the hash of "{a}".
                    respString = respString.Substring(0, respString.Length - md5.Length);
                }

                Debug.WriteLine("[checkMD5] Return: null");
                return null;
            }
            catch (Exception e)
            {
                Debug.WriteLine("[checkMD5 Exception]:" + e);
                return null;
            }
        }

        /// <summary>
        /// Closes and discards any existing port first, so calling it again reopens with the new
        /// settings.
        /// </summary>
        public bool portOpen(String comPort, int comSpd)
        {

            if (serialPort != null)
            {
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
                serialPort = null;
            }
            try
            {
                serialPort = new SerialPort();
                serialPort.PortName = comPort;

                // comSpd is an index, not a rate: 0→9600, 1→19200, 2→38400, 3→115200, and anything
                // else gives 9600.
                if (comSpd == 0)
                {
                    serialPort.BaudRate = 9600;
                }
                else if (comSpd == 1)
                {
                    serialPort.BaudRate = 19200;
                }
                else if (comSpd == 2)
                {
                    serialPort.BaudRate = 38400;
                }
                else if (comSpd == 3)
                {
                    serialPort.BaudRate = 115200;
                }
                else
                {
                    serialPort.BaudRate = 9600;
                }

                // Fixed 8 data bits, no parity, one stop bit and no flow control, with a
                // 32768-byte driver read buffer.
                serialPort.DataBits = 8;
                serialPort.StopBits = StopBits.One;
                serialPort.Parity = Parity.None;
                serialPort.Handshake = System.IO.Ports.Handshake.None;
                serialPort.ReadBufferSize = 32768;
                serialPort.Open();

                serialPort.BaseStream.Flush();
            }
            catch (Exception e)
            {
                Debug.WriteLine("PORT OPEN FAIL," + e.Message);
                // On failure the field still holds the unopened port, so isPortOpen then reports
                // false rather than throwing.
                if (serialPort != null && serialPort.IsOpen)
                {
                    serialPort.Close();
                }
                return false;
            }

            if (serialPort != null)
            {
                if (serialPort.IsOpen)
                {
                    Debug.WriteLine("PORT " + comPort + " OPEN SUCCESS");
                    return true;
                }else
                {
                    Debug.WriteLine("PORT " + comPort + " OPEN FAILED");
                    return false;
                }
            }

            Debug.WriteLine("PORT OPEN FAILED");
            return false;
        }

        /// <summary>
        /// Returns true when it closed an open port or no port existed, and false when the port was
        /// already closed. The field keeps the disposed object until the next portOpen replaces it.
        /// </summary>
        public bool portClose()
        {

            Debug.WriteLine("PORT CLOSE CALLED");

            if (serialPort != null)
            {
                Debug.WriteLine("PORT IS NOT NULL");
                if (serialPort.IsOpen)
                {
                    Debug.WriteLine("PORT IS OPENED");
                    serialPort.Close();
                    Debug.WriteLine("PORT IS CLOSED");
                    serialPort.Dispose();
                    return true;
                }
                else
                {
                    Debug.WriteLine("PORT IS CLOSED");
                    serialPort.Dispose();
                    return false;
                }
            }
            else
            {
                Debug.WriteLine("PORT IS NULL");
                return true;
            }
        }

        /// <summary>
        /// True only when a port object exists and is open.
        /// </summary>
        public bool isPortOpen()
        {
            if (serialPort != null)
            {
                Debug.WriteLine("[isPortOpen()] TRUE");
                return serialPort.IsOpen;
            }
            Debug.WriteLine("[isPortOpen()] FALSE");
            return false;
        }

        /// <summary>
        /// Returns false without sending when the port is missing or closed, or when data is null.
        /// Otherwise it frames data for device_mode, writes it, and waits for an acknowledgement
        /// through readACK, resending the same frame between checks.
        /// </summary>
        public bool SerialWrite(String data)
        {
            // At worst the sequence is: one send, then four 1.5 s waits each followed by one
            // readACK, with a resend after each of the first three misses. That is one send plus
            // three resends and about 6 s before false.
            int ack_count = 3;
            String dt = "[" + DateTime.Now.ToString("HH:mm:ss") + '.' + DateTime.Now.Millisecond.ToString().PadLeft(3, '0') + "] ";

            byte[] data_pax = null;

            if (serialPort != null && serialPort.IsOpen && data != null)
            {
                Debug.WriteLine("[API] " + data);

                switch (device_mode)
                {
                    // A8 sends text: '@' + uppercase MD5 of data + data. data itself is replaced,
                    // so the resends and the [SEND] log carry the full frame.
                    case A8:
                        try
                        {
                            String md5_hash = CalculateMD5Hash(data);
                            data = "@" + md5_hash + data;
                            serialPort.Write(data);
                        }
                        catch (Exception e)
                        {
                            Debug.WriteLine("[EXCEPTION] " + e);
                            return false;
                        }
                        break;

                    // SPECTRA frame: byte 2, byte 48, the ASCII data, ETX, LRC. For "AB" this
                    // gives 6 bytes: [2, 48, 'A', 'B', 3, LRC].
                    case SPECTRA:
                        data_pax = Encoding.ASCII.GetBytes(data);
                        data_pax = new byte[data.Length + 4];
                        Encoding.ASCII.GetBytes(data).CopyTo(data_pax, 2);
                        data_pax[0] = 2;
                        data_pax[1] = 48; //Destination ID
                        data_pax[data_pax.Length - 2] = 3; //ETX

                        // The LRC is the XOR of every byte from the destination byte through ETX;
                        // the leading 2 is excluded.
                        byte crc = data_pax[1];

                        for (int i = 2; i < data_pax.Length - 1; i++)
                        {
                            crc = (byte)(data_pax[i] ^ crc);
                        }

                        data_pax[data_pax.Length - 1] = crc; //LRC
                        try
                        {
                            serialPort.Write(data_pax, 0, data_pax.Length);
                        }
                        catch (Exception e)
                        {
                            Debug.WriteLine("[EXCEPTION] " + e);
                            return false;
                        }
                        break;

                    // PAX frame: byte 2, two BCD length bytes, the ASCII data, ETX, LRC. For "ABC"
                    // the text becomes "03ABC" and the array has 8 bytes. ToBcd(3) = [0x03, 0x00]
                    // then overwrites the two digit characters, giving [2, 0x00, 0x03, 'A', 'B',
                    // 'C', 3, LRC], with the high BCD byte first.
                    case PAX:
                        int length = data.Length;
                        data = data.Length + data;
                        if (length <= 9)
                        {
                            data = '0' + data;
                        }

                        // This call is outside the try, so data longer than 9999 characters makes
                        // ToBcd throw out of SerialWrite before anything is written.
                        byte[] formattedLength = ToBcd(length);

                        data_pax = Encoding.ASCII.GetBytes(data);
                        data_pax = new byte[data.Length + 3];
                        Encoding.ASCII.GetBytes(data).CopyTo(data_pax, 1);
                        data_pax[0] = 2;
                        data_pax[data_pax.Length - 2] = 3;
                        data_pax[1] = formattedLength[1];
                        data_pax[2] = formattedLength[0];

                        // Same XOR rule as SPECTRA: bytes from the first length byte through ETX.
                        byte initial = data_pax[1];

                        for (int i = 2; i < data_pax.Length - 1; i++)
                        {
                            initial = (byte)(data_pax[i] ^ initial);
                        }

                        data_pax[data_pax.Length - 1] = initial;

                        try
                        {
                            serialPort.Write(data_pax, 0, data_pax.Length);
                        }
                        catch (Exception e)
                        {
                            Debug.WriteLine("[EXCEPTION] " + e);
                            return false;
                        }
                        break;
                    default:
                        break;
                }

                Debug.WriteLine("[SEND] " + data);
                while (ack_count > 0)
                {
                    
                    Thread.Sleep(1500);
                    if (readACK())
                    {
                        return true;
                    }
                    else
                    {
                        Debug.WriteLine("[ACK WAITING] " + ack_count);

                        Debug.WriteLine("[RETRY SEND COUNT DOWN] " + ack_count);
                        // A failed resend is only logged; the loop still counts it and keeps
                        // waiting.
                        try
                        {
                            switch (device_mode)
                            {
                                case A8:
                                    serialPort.Write(data);
                                    break;
                                case SPECTRA:
                                    serialPort.Write(data_pax, 0, data_pax.Length);
                                    break;
                                case PAX:
                                    serialPort.Write(data_pax, 0, data_pax.Length);
                                    break;
                                default:
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.WriteLine("[EXCEPTION] " + e);
                        }
                        ack_count--;

                        // The last resend gets its own wait and check, which the loop condition
                        // would otherwise skip.
                        if(ack_count == 0)
                        {
                            Thread.Sleep(1500);
                            if (readACK())
                            {
                                return true;
                            }
                        }
                    }
                }
                Debug.WriteLine("[ACK NOT RECEIVED]");
                return false;
            }
            Debug.WriteLine("[PORT NOT OPEN]");
            return false;
        }

        /// <summary>
        /// Non-blocking: looks only at bytes already received, consumes exactly one, and reports
        /// whether it is the mode's acknowledgement (42 for A8, 6 for SPECTRA and PAX). Any other
        /// byte is consumed and lost, and an empty buffer gives false.
        /// </summary>
        private bool readACK()
        {
            int length = serialPort.BytesToRead;
            Debug.WriteLine("READ ACK LENGTH] " + length);
            if (length > 0)
            {

                byte[] received = new byte[1];
                try
                {
                    serialPort.Read(received, 0, 1);
                }
                catch (Exception e)
                {
                    Debug.WriteLine("[EXCEPTION] " + e);
                    return false;
                }

                Debug.WriteLine("[READ ACK] " + Encoding.UTF8.GetString(received));

                switch (device_mode)
                {
                    case A8:
                        if (received[0].Equals(42))
                        {
                            Debug.WriteLine("[READ ACK] : SUCCESS");
                            return true;
                        }
                        else
                        {
                            Debug.WriteLine("[READ ACK] : FAILED");
                            return false;
                        }
                    case SPECTRA:
                    case PAX:
                        if (received[0].Equals(6))
                        {
                            Debug.WriteLine("[READ ACK] : SUCCESS");
                            return true;
                        }
                        else
                        {
                            Debug.WriteLine("[READ ACK] : FAILED");
                            return false;
                        }
                    default:
                        break;
                }

            }
            return false;

        }

        /// <summary>
        /// Returned in place of a frame in every mode when a port read throws, and in A8 when the
        /// nested retry gets nothing, so callers see this JSON rather than null in those cases.
        /// </summary>
        private string MD5errorResp()
        {
            return "{\"STATUS\": \"MD5 ERROR\",\"RESP\": \"NAK\"}";
        }

        /// <summary>
        /// Polls SerialReadSingle about once a second for at most responseTimeOut polls; 60 gives
        /// roughly a minute plus the short waits inside each read. Returns the first non-null
        /// result, or null on timeout. ack_counter counts PAX polls that found no bytes and is
        /// reset by an all-ACK PAX read or a SPECTRA poll frame. The fifth empty poll without a
        /// reset ends the wait early with null.
        /// </summary>
        public String SerialRead(int responseTimeOut = 60)
        {
            String response = null;
            int ack_counter = 0;
            for (int i = 0; i < responseTimeOut; i++)
            {
                response = SerialReadSingle(ref ack_counter);

                if(response == null)
                {
                    if (ack_counter > 4)
                    {
                        return null;
                    }
                    Thread.Sleep(1000);
                    
                    continue;
                }
                else
                {
                    break; //reach here means it receives a full response.
                }

            }
            return response;
        }

        /// <summary>
        /// Single non-blocking read exposed through the COM interface. It needs portOpen first,
        /// since a null port throws here. Unlike the ref overload, it keeps a leading ACK byte in
        /// SPECTRA mode and does not count empty PAX polls. Returns null when nothing was waiting
        /// or only poll or ACK traffic arrived, a validated payload otherwise, or the result of a
        /// nested SerialRead after a NAK.
        /// </summary>
        public String SerialReadSingle()
        {

            String response = null;

            // The count taken before a 50 ms pause is compared with the live count, and the loop
            // repeats with 30 ms pauses until a pass sees no new bytes, so a response split by a
            // longer gap is read in pieces.
            int length = serialPort.BytesToRead;
            Thread.Sleep(50);


            Debug.WriteLine("[PRE READ RESPONSE LENGTH] " + length);
            if (length > 0)
            {
                while (length != serialPort.BytesToRead)
                {
                    length = serialPort.BytesToRead;
                    Debug.WriteLine("[READING RESPONSE LENGTH] " + length);
                    Thread.Sleep(30);
                }
                length = serialPort.BytesToRead;
                Debug.WriteLine("[POST READ RESPONSE LENGTH] " + length);

                // Reads exactly the settled count; bytes arriving after the last check stay for
                // the next call.
                byte[] received = new byte[length];
                try
                {
                    serialPort.Read(received, 0, length);
                }
                catch (Exception e)
                {
                    Debug.WriteLine("[EXCEPTION] " + e);
                    response = MD5errorResp();
                    return response;
                }
                switch (device_mode)
                {
                    case A8:
                        // A valid MD5 frame is acknowledged and its JSON payload returned.
                        if (!String.IsNullOrEmpty(response = checkMD5(Encoding.UTF8.GetString(received))))
                        {
                            sendACK();
                            Debug.WriteLine("[READ RESPONE] " + response);
                            return response;
                        }
                        else
                        {
                            Debug.WriteLine("[A8 MODE]");
                            sendNAK();
                            Debug.WriteLine("[NAK READ RESPONE AND RETRY] " + response);
                            // Nested wait of up to 20 polls for another frame; this can recurse
                            // again if that frame is also bad.
                            response = SerialRead(20);
                            if (response == null)
                            {
                                return MD5errorResp();
                            }
                            return response;
                        }
                    case SPECTRA:
                        // A SPECTRA poll frame is acknowledged and yields null, so SerialRead
                        // keeps waiting for a real response.
                        if (isValidSpectraPolling(received))
                        {
                            sendACK();
                            return null;
                        }
                        else
                        {
                            Debug.WriteLine("[SPECTRA MODE]");
                            if (!String.IsNullOrEmpty(response = LRCcheckingForSpectra(received, length)))
                            {
                                sendACK();
                                Debug.WriteLine("[READ VALID RESPONE] " + response);
                                return response;
                            }
                            else
                            {
                                sendNAK();
                                Debug.WriteLine("[NAK READ RESPONE AND RETRY] " + response);
                                // Same NAK-then-nested-read pattern as A8, with 10 polls, and a
                                // null result is passed through unchanged.
                                response = SerialRead(10);
                                return response;
                            }
                        }

                    case PAX:
                        // A read made only of ACK bytes (6) yields null, so SerialRead keeps
                        // polling.
                        if (isPAXAllAck(received, 6))
                        {
                            return null;
                        }
                        else
                        {
                            Debug.WriteLine("[PAX MODE]");

                            String rawResponse = Encoding.UTF8.GetString(received);
                            Debug.WriteLine("[READ RAW RESPONSE] " + rawResponse);
                            // Drops everything up to and including the last ACK byte, so the LRC
                            // check sees the frame from its start byte.
                            int a = Array.LastIndexOf(received, 6);
                            if (a != -1)
                            {
                                rawResponse = rawResponse.Substring(a + 1);
                                received = Encoding.ASCII.GetBytes(rawResponse);
                                length -= 1;
                            }

                            if (!String.IsNullOrEmpty(response = LRCcheckingForPAX(received, length)))
                            {
                                sendACK();
                                Debug.WriteLine("[READ VALID RESPONE] " + response);
                                return response;
                            }
                            else
                            {
                                sendNAK();
                                Debug.WriteLine("[NAK READ RESPONE AND RETRY] " + response);
                                response = SerialRead(10);
                                return response;
                            }
                        }
                    default:
                        break;
                }
                return response;
            }
            return null;
        }
        //overload
        public String SerialReadSingle(ref int ack_counter)
        {

            // SerialRead uses this overload. It also resets ack_counter on SPECTRA polls and PAX
            // all-ACK reads, strips one leading ACK byte before a SPECTRA LRC check, and counts
            // empty PAX polls at the end.
            String response = null;

            int length = serialPort.BytesToRead;
            Thread.Sleep(50);


            Debug.WriteLine("[PRE READ RESPONSE LENGTH] " + length);
            if (length > 0)
            {
                while (length != serialPort.BytesToRead)
                {
                    length = serialPort.BytesToRead;
                    Debug.WriteLine("[READING RESPONSE LENGTH] " + length);
                    Thread.Sleep(30);
                }
                length = serialPort.BytesToRead;
                Debug.WriteLine("[POST READ RESPONSE LENGTH] " + length);

                byte[] received = new byte[length];
                try
                {
                    serialPort.Read(received, 0, length);
                }
                catch (Exception e)
                {
                    Debug.WriteLine("[EXCEPTION] " + e);
                    response = MD5errorResp();
                    return response;
                }
                switch (device_mode)
                {
                    case A8:
                        if (!String.IsNullOrEmpty(response = checkMD5(Encoding.UTF8.GetString(received))))
                        {
                            sendACK();
                            Debug.WriteLine("[READ RESPONE] " + response);
                            return response;
                        }
                        else
                        {
                            Debug.WriteLine("[A8 MODE]");
                            sendNAK();
                            Debug.WriteLine("[NAK READ RESPONE AND RETRY] " + response);
                            response = SerialRead(20);
                            if (response == null)
                            {
                                return MD5errorResp();
                            }
                            return response;
                        }
                    case SPECTRA:
                        if (isValidSpectraPolling(received))
                        {
                            sendACK();
                            ack_counter = 0;
                            return null;
                        }
                        else
                        {
                            Debug.WriteLine("[SPECTRA MODE]");
                            // A leading ACK byte (6) is removed so the frame's start byte comes
                            // first for LRCcheckingForSpectra.
                            if (received[0] == 6)
                            {
                                String rawResponse = Encoding.UTF8.GetString(received);
                                rawResponse = rawResponse.Substring(1);
                                received = Encoding.ASCII.GetBytes(rawResponse);
                                length -= 1;
                            }

                            if (!String.IsNullOrEmpty(response = LRCcheckingForSpectra(received, length)))
                            {
                                sendACK();
                                Debug.WriteLine("[READ RESPONE] " + response);
                                return response;
                            }
                            else
                            {
                                sendNAK();
                                Debug.WriteLine("[NAK READ RESPONE AND RETRY] " + response);
                                response = SerialRead(10);
                                return response;
                            }
                        }

                    case PAX:
                        if (isPAXAllAck(received, 6))
                        {
                            ack_counter = 0;
                            return null;
                        }
                        else
                        {
                            Debug.WriteLine("[PAX MODE]");

                            String rawResponse = Encoding.UTF8.GetString(received);
                            Debug.WriteLine("[READ RAW RESPONSE] " + rawResponse);
                            int a = Array.LastIndexOf(received, 6);
                            if (a != -1)
                            {
                                rawResponse = rawResponse.Substring(a + 1);
                                received = Encoding.ASCII.GetBytes(rawResponse);
                                length -= 1;
                            }

                            if (!String.IsNullOrEmpty(response = LRCcheckingForPAX(received, length)))
                            {
                                sendACK();
                                Debug.WriteLine("[READ VALID RESPONE] " + response);
                                return response;
                            }
                            else
                            {
                                sendNAK();
                                Debug.WriteLine("[NAK READ RESPONE AND RETRY] " + response);
                                response = SerialRead(10);
                                return response;
                            }
                        }
                    default:
                        break;
                }
                return response;
            }
            // Nothing was waiting: only PAX mode counts this as a missed poll toward SerialRead's
            // early exit.
            switch (device_mode)
            {
                case PAX:
                    ack_counter += 1;
                    Debug.WriteLine("[MISSING POLLING] " + ack_counter);
                    return null;
                default:
                    break;
            }
            return null;
        }

        /// <summary>
        /// Discards whatever has already been received and logs it as text; a read failure is
        /// logged and ignored. Needs an existing port, as BytesToRead on a null field throws.
        /// </summary>
        public void SerialClearBuffer()
        {
            int length = serialPort.BytesToRead;
            Debug.WriteLine("[GRABBAGE LENGTH] " + length);
            if (length > 0)
            {
                length = serialPort.BytesToRead;
                byte[] received = new byte[length];
                try
                {
                    serialPort.Read(received, 0, length);
                }
                catch (Exception e)
                {
                    Debug.WriteLine("[EXCEPTION] " + e);
                }
                Debug.WriteLine("[CLEAR GRABBAGE] " + Encoding.UTF8.GetString(received));
            }
        }

        /// <summary>
        /// True when every byte equals ack. Callers pass only non-empty reads, so a single other
        /// byte makes it false.
        /// </summary>
        private bool isPAXAllAck(byte[] resp, byte ack)
        {
            if (Array.TrueForAll(resp, element => element.Equals(ack)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Strips one leading ACK byte, LRC-checks the rest as a SPECTRA frame, and reports whether
        /// the payload after the two header bytes starts with 'P'.
        /// </summary>
        private bool isSpectraPollingOrAck(byte[] resp)
        {
            String newResp = "";
            byte[] subset = new byte[resp.Length - 1];
            if (resp[0] == 6)
            {
                Buffer.BlockCopy(resp, 1, subset, 0, resp.Length - 1);
                newResp = LRCcheckingForSpectra(subset, subset.Length);
            }
            else
            {
                newResp = LRCcheckingForSpectra(resp, resp.Length);
            }


            if (newResp != null && newResp.StartsWith("P"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A 21-byte read is checked as a single frame. A length that is a multiple of 21 is taken
        /// as several frames, and only the 21 bytes from the last byte 2 are checked: 42 bytes with
        /// the last 2 at index 21 check bytes 21 to 41. The result is true only when the checked
        /// frame passes its LRC and its payload begins with 'P'. A read starting with ACK, or any
        /// other length, gives false.
        /// </summary>
        private bool isValidSpectraPolling(byte[] resp)
        {
            String newResp = "";
            byte[] subset = null;
            if (resp[0] == 6)
            {
                subset = new byte[resp.Length - 1];
                Buffer.BlockCopy(resp, 1, subset, 0, resp.Length - 1);
            }
            else if (resp.Length == 21)
            {
                newResp = LRCcheckingForSpectra(resp, resp.Length);
            }
            else if (resp.Length % 21 == 0)
            {
                int a = Array.LastIndexOf<byte>(resp, 2);
                int b = Array.LastIndexOf<byte>(resp, 3) + 1;

                if (a != -1 && b != 0)
                {
                    subset = new byte[21];
                    Buffer.BlockCopy(resp, a, subset, 0, 21);
                    newResp = LRCcheckingForSpectra(subset, subset.Length);
                }
                else return false;
            }

            if (newResp != null && newResp.StartsWith("P"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Answers a good frame: A8 writes "*" as text, and SPECTRA and PAX write the single byte
        /// 6. Write errors are only logged, so the caller cannot tell that the acknowledgement was
        /// lost.
        /// </summary>
        private void sendACK()
        {
            String dt = "[" + DateTime.Now.ToString("HH:mm:ss") + '.' + DateTime.Now.Millisecond.ToString().PadLeft(3, '0') + "] ";
            string data = "";
            if (serialPort != null && serialPort.IsOpen && data != null)
            {
                switch (device_mode)
                {
                    case A8:
                        data = "*";
                        try
                        {
                            serialPort.Write(data);
                        }
                        catch (Exception e)
                        {
                            Debug.WriteLine("[EXCEPTION] " + e);
                        }
                        Debug.WriteLine("[SEND] " + data);
                        break;
                    case SPECTRA:
                    case PAX:
                        byte[] data1 = new byte[1];
                        data1[0] = 6; //ACK
                        try
                        {
                            serialPort.Write(data1, 0, data1.Length);
                        }
                        catch (Exception e)
                        {
                            Debug.WriteLine("[EXCEPTION] " + e);
                        }
                        Debug.WriteLine("[SEND] " + data);
                        break;
                    default:
                        break;
                }
            }
            else
            {
                Debug.WriteLine("[SEND ACK FAILED] ");
            }
        }

        /// <summary>
        /// Rejects a bad frame with "#" in A8 mode and byte 21 otherwise; write errors are only
        /// logged.
        /// </summary>
        private void sendNAK()
        {
            String dt = "[" + DateTime.Now.ToString("HH:mm:ss") + '.' + DateTime.Now.Millisecond.ToString().PadLeft(3, '0') + "] ";
            string data = "";
            if (serialPort != null && serialPort.IsOpen && data != null)
            {
                switch (device_mode)
                {
                    case A8:
                        data = "#";
                        try
                        {
                            serialPort.Write(data);
                        }
                        catch (Exception e)
                        {
                            Debug.WriteLine("[EXCEPTION] " + e);
                        }
                        Debug.WriteLine("[SEND] " + data);
                        break;
                    case SPECTRA:
                    case PAX:
                        byte[] data1 = new byte[1];
                        data1[0] = 21; //NAK
                        try
                        {
                            serialPort.Write(data1, 0, data1.Length);
                        }
                        catch (Exception e)
                        {
                            Debug.WriteLine("[EXCEPTION] " + e);
                        }
                        Debug.WriteLine("[SEND] " + data);
                        break;
                    default:
                        break;
                }
            }
            else
            {
                Debug.WriteLine("[SEND NAK FAILED] ");
            }
        }

        /// <summary>
        /// Packs 0 to 9999 into two packed-BCD bytes, low pair first: 1234 → [0x34, 0x12] and 3 →
        /// [0x03, 0x00]. Each pass puts one digit in the low nibble and the next in the high
        /// nibble.
        /// </summary>
        private static byte[] ToBcd(int value)
        {
            if (value < 0 || value > 9999)
            {
                throw new ArgumentOutOfRangeException("value");
            }

            var result = new byte[2];
            for (var i = 0; i < 2; ++i)
            {
                result[i] = (byte)(value % 10);
                value /= 10;
                result[i] |= (byte)((value % 10) << 4);
                value /= 10;
            }

            return result;
        }

        /// <summary>
        /// Compares byte lenght-1 with the XOR of bytes 1 through lenght-2, that is everything
        /// after the start byte up to and including ETX. On a match it decodes the whole array and
        /// drops the first three characters and the last one, which are the start byte and two
        /// length bytes of the PAX layout SerialWrite builds. Otherwise it returns null.
        /// </summary>
        public static String LRCcheckingForPAX(byte[] received, int lenght)
        {
            byte lrc = received[lenght - 1];

            byte computed_lrc = received[1];

            for (int i = 2; i < lenght - 1; i++)
            {
                computed_lrc = (byte)(received[i] ^ computed_lrc);

            }
            if (computed_lrc == lrc)
            {
                string responseString = Encoding.UTF8.GetString(received);
                return responseString.Substring(3, responseString.Length - 4);
            }
            else
                return null;



        }

        /// <summary>
        /// Same XOR rule. On a match it drops only the first two characters (start byte and
        /// destination byte in the SPECTRA layout), so a check such as StartsWith("P") looks at the
        /// first data character.
        /// </summary>
        public static String LRCcheckingForSpectra(byte[] received, int lenght)
        {
            byte lrc = received[lenght - 1];

            byte computed_lrc = received[1];

            for (int i = 2; i < lenght - 1; i++)
            {
                computed_lrc = (byte)(received[i] ^ computed_lrc);

            }
            if (computed_lrc == lrc)
            {
                string responseString = Encoding.UTF8.GetString(received);
                return responseString.Substring(2, responseString.Length - 2);
            }
            else
                return null;



        }

        /// <summary>
        /// Values for the device argument and device_mode; the constructor's range check relies on
        /// PAX being the largest.
        /// </summary>
        private const int A8 = 0;
        private const int SPECTRA = 1;
        private const int PAX = 2;
    }
}
