/*
 * Talks to a device over a serial port through static state shared by every caller. OpenPort
 * builds and opens the port from the static settings fields; SendData then frames text as CA, a
 * two-byte length, the UTF-8 bytes and FE, writes it, waits for a reply and decodes that back to
 * text; ClosePort releases the port. SendData and ClosePort need OpenPort to have set the port
 * first: with no port they only log the exception, and SendData returns an empty string. Every
 * step logs through Serial_Log_Write into dated files under the LogFile directories.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using CalveLix;
using System.IO.Ports;
using System.Timers;
using System.Diagnostics;
namespace SerialPortRequest
{
    /// <summary>
    /// 提供串口连接设备
    /// </summary>
    public class OBDEVANInvoke
    {
        /// <summary>
        /// Single port used by every static method; it is replaced on each OpenPort call.
        /// </summary>
        public static SerialPort serialport = null;
        public static bool serial_receive_use_timer_mode = true;
        /// <summary>
        /// Kept as text and matched against fixed strings in OpenPort; a parity or stop-bit value
        /// that matches none of them falls back to None or One.
        /// </summary>
        public static string bytesize = "8";
        public static string parity = "None";
        public static string stopbits = "1";
        private static System.Timers.Timer timer_receive = new System.Timers.Timer();

        /// <summary>
        /// 打开串口
        /// </summary>
        /// <param name="PortName">串口名称</param>
        /// <returns></returns>
        public static bool OpenPort(string PortName)
        {
            try
            {
                // A port still open from an earlier call is closed before the field is replaced,
                // so it is not left held.
                serialport?.Close();
                serialport = new SerialPort();
                serialport.PortName = PortName;//串口
                serialport.BaudRate = 9600;//波特率
                // Non-numeric text makes Convert.ToInt16 throw, which lands in the catch and makes
                // OpenPort return false.
                serialport.DataBits = Convert.ToInt16(bytesize);//数据位
                if (parity == "Even")
                {
                    serialport.Parity = Parity.Even;//设置奇偶校验 
                }
                else if (parity == "Odd")
                {
                    serialport.Parity = Parity.Odd;//设置奇偶校验 
                }
                else if (parity == "Space")
                {
                    serialport.Parity = Parity.Space;//设置奇偶校验 
                }
                else if (parity == "Mark")
                {
                    serialport.Parity = Parity.Mark;//设置奇偶校验 
                }
                else
                {
                    serialport.Parity = Parity.None;//设置奇偶校验
                }
                if (stopbits == "0")
                {
                    serialport.StopBits = StopBits.None;//停止位
                }
                else if (stopbits == "1.5")
                {
                    serialport.StopBits = StopBits.OnePointFive;//停止位
                }
                else if (stopbits == "2")
                {
                    serialport.StopBits = StopBits.Two;//停止位
                }
                else
                {
                    serialport.StopBits = StopBits.One;//停止位
                }

                // Reads never time out, but SendData only reads as many bytes as BytesToRead
                // reports; a write that stalls fails after 10 seconds.
                serialport.ReadTimeout = SerialPort.InfiniteTimeout;
                serialport.WriteTimeout = 10000;
                serialport.Open();
                Serial_Log_Write(PortName + "開啟串口成功");
                return true;
            }
            catch (Exception err)
            {


                // Releases the port before false is returned; the exception goes to the error log
                // and the failure message to the response log.
                serialport.Close();
                Serial_Log_Write(err);
                Serial_Log_Write(PortName + "開啟串口失敗");
                return false;
            }
        }
        /// <summary>
        /// 关闭串口
        /// </summary>
        /// <returns></returns>
        public static void ClosePort()
        {
            try
            {
                // Both branches close the port and differ only in the message logged. A null port
                // throws here and is only logged.
                if (serialport.IsOpen)
                {
                    Serial_Log_Write(serialport.PortName + "關閉串口成功");
                    serialport.Close();
                }
                else
                {
                    Serial_Log_Write(serialport.PortName + "關閉串口失敗，串口未開啟過");
                    serialport.Close();
                }
            }
            catch (Exception err)
            {
                Serial_Log_Write(err);
            }
        }

        /// <summary>
        /// 发送数据并读取返回
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public static string SendData(string content, int wait = 1500)
        {
            string res = "";
            try
            {
                if (serialport.IsOpen)
                {
                    // One request/response exchange runs at a time, so concurrent callers cannot
                    // interleave writes or read each other's replies.
                    lock (_LockObject)
                    {

                        Serial_Log_Write("Request=>" + content);
                        // The length prefix uses the UTF-8 byte count, not the character count;
                        // e.g. "hi" counts 2 and goes out as CA 00 02 68 69 FE.
                        int ContentLen = System.Text.Encoding.UTF8.GetByteCount(content);
                        byte[] WriteContent = strToHexByte(StringToHexString(content, System.Text.Encoding.UTF8, ContentLen));


                        serialport.Write(WriteContent, 0, WriteContent.Length);
                        DateTime nowtime = DateTime.Now;
                        int cnt = 1;
                        // Polls about every millisecond until at least 10 bytes are buffered. Once
                        // 5 seconds have passed, each further pass logs and raises cnt, and the
                        // loop gives up after 20 such passes, so a silent device costs a little
                        // over 5 seconds plus the wait below.
                        while (serialport.BytesToRead < 10)
                        {
                            System.Threading.Thread.Sleep(1);
                            if (DateTime.Now.Subtract(nowtime).TotalMilliseconds > 5000)
                            {
                                Serial_Log_Write("串口無響應");
                                cnt++;
                            }
                            if (cnt > 20)
                            {
                                break;
                            }
                        }
                        // Gives the rest of the reply time to arrive; everything buffered at this
                        // point is read in one go, and bytes arriving later stay in the buffer for
                        // the next call.
                        System.Threading.Thread.Sleep(wait);
                        byte[] ReceivedData = new byte[serialport.BytesToRead];
                        serialport.Read(ReceivedData, 0, ReceivedData.Length);
                        string strHex = "";
                        for (int i = 0; i < ReceivedData.Length; i++)
                        {
                            // Each byte becomes two upper-case hex digits and a space, e.g. 0x4F
                            // gives "4F ", so a non-empty strHex always ends with a space.
                            strHex += ReceivedData[i].ToString("X2") + " "; //加上空格
                        }
                        if (!string.IsNullOrWhiteSpace(strHex))
                        {
                            // Removes every occurrence of the spaced bytes CA 00 01 48 from the
                            // reply text before it is logged and decoded.
                            strHex = strHex.Replace("CA 00 01 48 ", "");
                        }
                        Serial_Log_Write("Response=>" + strHex);
                        if (strHex != "CA 00 01 48" && !string.IsNullOrWhiteSpace(strHex))
                        {
                            // Decoding drops the first three bytes of what is left and turns the
                            // rest into UTF-8 text.
                            res = HexStringToString(strHex, System.Text.Encoding.UTF8);
                        }
                        Serial_Log_Write("Response=>" + res);
                    }
                }
                else
                {
                    Serial_Log_Write("串口未開啟");
                }
            }
            catch (Exception err)
            {
                Serial_Log_Write(err);
            }
            return res;
        }

        private static object _LockObject = new object();
        private static void TimeEvent(Object source, ElapsedEventArgs e)
        {
        }

        /// <summary>
        /// Runs Serial_DataReceived on a pool task against the shared port and blocks until it
        /// finishes.
        /// </summary>
        private static void Ser_DataReceived(object sender, SerialDataReceivedEventArgs eg)
        {
            var result = "";
            Task t = Task.Run(() =>
            {
                result = Serial_DataReceived(serialport);
            });
            t.Wait();
        }

        /// <summary>
        /// 编写子线程处理读取串口返回数据
        /// </summary>
        /// <param name="serialPortobj"></param>
        private static string Serial_DataReceived(object serialPortobj)
        {
            // Reads whatever is buffered at this moment, turns it into spaced hex as SendData
            // does, and decodes it with HexStringToString; unlike SendData it does not strip CA 00
            // 01 48 first.
            SerialPort sport = (SerialPort)serialPortobj;
            System.Threading.Thread.Sleep(0);
            string res = "";
            try
            {

                int n = sport.BytesToRead;  //返回近似字节数
                // An empty buffer returns "" without logging anything.
                if (n == 0)
                {
                    return "";
                }
                string strHex = "";
                byte[] ReceivedData = new byte[n];        //创建byte数组接收返回数据
                sport.Read(ReceivedData, 0, n);         //读取内存里的数据
                for (int i = 0; i < ReceivedData.Length; i++)
                {
                    strHex += ReceivedData[i].ToString("X2") + " "; //加上空格
                }
                Serial_Log_Write("Response=>" + strHex);
                if (strHex != "CA 00 01 48" && !string.IsNullOrWhiteSpace(strHex))
                {
                    res = HexStringToString(strHex, System.Text.Encoding.UTF8);
                }
                Serial_Log_Write("Response=>" + res);
            }
            catch (Exception err)
            {
                Serial_Log_Write(err);
            }
            return res;
        }

        /// <summary>
        /// 字节
        /// </summary>
        /// <param name="hexString"></param>
        /// <returns></returns>
        private static byte[] strToHexByte(string hexString)
        {
            try
            {
                // Accepts spaced or unspaced hex. An odd-length string gets a 0 before its last
                // digit, e.g. "ABC" becomes "AB0C" and then bytes AB 0C. Any pair that is not hex
                // throws, is logged, and null is returned.
                hexString = hexString.Replace(" ", "");
                if ((hexString.Length % 2) != 0)
                    hexString = hexString.Insert(hexString.Length - 1, "0");
                int returnBytes = (hexString.Length / 2);
                byte[] returnByte = new byte[returnBytes];
                for (int i = 0; i < hexString.Length / 2; i++)
                    returnByte[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
                return returnByte;
            }
            catch (Exception err)
            {
                Serial_Log_Write(err);
                return null;
            }
        }



        /// <summary> 
        /// 字符串转16进制字符串 
        /// eg: 14121615 00000000 00000000 (HEX) <-----> 3230313420202020 3230313320202020 (ASSCII)
        /// </summary> 
        /// <param name="text">要转换的原始字符串</param> 
        /// <param name="encode">字符编码</param> 
        /// <returns>以CA开头、FE结尾的16进制文本</returns> 
        private static string StringToHexString(string text, System.Text.Encoding encode, int byteCount)
        {
            string returnstr = "";
            try
            {
                // Length prefix is the payload's UTF-8 byte count split into a high and low byte,
                // e.g. 300 bytes gives iA 1 and iB 44, framed as "CA 01 2C ...".
                int iA = byteCount / 256;
                int iB = byteCount % 256;

                byte[] b = encode.GetBytes(text);//按照指定编码将string编程字节数组 
                returnstr = "CA ";
                returnstr = returnstr + iA.ToString("x2") + " ";
                // Formatting to eight digits and keeping the last two gives the same two digits as
                // x2, because iB is below 256; e.g. 44 gives "0000002c" and then "2c".
                string x1 = iB.ToString("x8");
                returnstr = returnstr + x1.Substring(x1.Length - 2, 2);
                for (int i = 0; i < b.Length; i++)
                {
                    // Each payload byte becomes two hex digits, zero-padded so 0x0A gives "0a";
                    // the ToUpper below makes the whole frame upper case.
                    returnstr = returnstr + " " + Convert.ToString(b[i], 16).PadLeft(2, '0');


                }
                returnstr = returnstr + " FE";
                returnstr = returnstr.ToUpper();//to upper
            }
            catch (Exception err)
            {
                Serial_Log_Write(err);
            }
            // The framed hex is logged even if conversion failed; in that case the partial string
            // built so far is returned.
            Serial_Log_Write("Request=>" + returnstr);
            return returnstr;
        }


        /// <summary> 
        /// 16进制字符串转字符串 
        /// </summary> 
        /// <param name="hs">要转换的16进制编码</param> 
        /// <param name="encode">字符编码</param> 
        private static string HexStringToString(string hs, System.Text.Encoding encode)
        {
            try
            {
                // Skips the first nine characters, which are the first three spaced bytes (the CA
                // header and the two length bytes), and decodes every byte after them; e.g. "CA 00
                // 02 6F 6B " gives "ok". Input shorter than nine characters throws here and yields
                // "".
                hs = hs.Substring(9, hs.Length - 9);//去除前缀
                string[] chars = hs.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                byte[] b = new byte[chars.Length];
                for (int i = 0; i < chars.Length; i++)
                {
                    b[i] = Convert.ToByte(chars[i], 16);
                }
                return encode.GetString(b);
            }
            catch (Exception err)
            {
                Serial_Log_Write(err);
                return "";
            }
        }




        //——————公用自定义模块——————————————
        private static void Serial_Log_Write(string SerialWriteStr)
        {
            // Any failure while writing is swallowed, so logging cannot disturb a serial
            // operation.
            try
            {
                // Logging runs only when FileLogEnable is exactly 1.
                if (LogFile.FileLogEnable == 1)
                {
                    // LogFile.fileName is rebuilt on every call, so it holds the path of the most
                    // recent write; the relative directory resolves against the process's working
                    // directory.
                    LogFile.fileName = LogFile.Serial_Log_Path + "/Response/";
                    if (!System.IO.Directory.Exists(LogFile.fileName)) System.IO.Directory.CreateDirectory(LogFile.fileName);
                    LogFile.fileName += DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
                    System.IO.File.AppendAllText(LogFile.fileName, get_datetime() + SerialWriteStr + "\r\n");
                }
            }
            catch (Exception)
            {

            }
        }
        private static void Serial_Log_Write(Exception ex)
        {
            try
            {
                if (LogFile.FileLogEnable == 1)
                {
                    string exMessage = "";
                    // Collects the messages of up to two nested inner exceptions, deepest first,
                    // each on its own line.
                    if (ex.InnerException != null)
                    {
                        if (ex.InnerException.InnerException != null)
                        {
                            exMessage = ex.InnerException.InnerException.Message;
                        }

                        if (!string.IsNullOrEmpty(exMessage))
                        {
                            exMessage += "\r\n";
                        }
                        exMessage += ex.InnerException.Message;

                    }
                    string SerialWriteStr = string.Format("{0}\r\n{1}\r\n{2}\r\n{3}", ex.Message, ex.Source, ex.StackTrace, exMessage);
                    // Exceptions go to an Error folder beside Response, one file per day.
                    LogFile.fileName = LogFile.Serial_Log_Path + "/Error/";
                    if (!System.IO.Directory.Exists(LogFile.fileName)) System.IO.Directory.CreateDirectory(LogFile.fileName);
                    LogFile.fileName += DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
                    System.IO.File.AppendAllText(LogFile.fileName, get_datetime() + SerialWriteStr + "\r\n");
                }
            }
            catch (Exception)
            {

            }
        }

        private static string get_datetime()
        {
            // Bracketed timestamp with milliseconds and a trailing space, put in front of every
            // log line.
            return (DateTime.Now).ToString("[yyyy-MM-dd HH:mm:ss.fff] ");
        }
    }
}
