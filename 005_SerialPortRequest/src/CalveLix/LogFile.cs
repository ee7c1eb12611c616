/*
 * Holds shared static logging settings: an on/off flag, directory names, and a daily file name
 * that the serial logging code overwrites with its own path on every write.
 */
using System;

namespace CalveLix
{
    class LogFile
    {
        //日志文件名
        public static int FileLogEnable = 1;
        public static string timeFormat = "yyyy-MM-dd";
        public static string SerialPort = "Serial";
        public static string ExtStr = "Session";
        public static string fileName = SerialPort + "_" + ExtStr + "_" + DateTime.Now.ToString(timeFormat) + ".txt";
        public static string fileNameBack = fileName;
        //日志文件目录
        public static string Serial_Log_Path = "A8Logs";
        //日志文件目录
        public static string Serial_Log_PathOR = "ORLogs";
    }
}
