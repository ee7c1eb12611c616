/*
 * Static NLog loggers are fetched by name once, when the type is first used, so every caller
 * shares one instance per category. Which target each name writes to comes from the NLog
 * configuration.
 */
using NLog;
using System;

namespace Updater.Utils
{
    public class NLogger
    {
        public static Logger Octopus = LogManager.GetLogger("Octopus");

        // 设备事件日志
        public static Logger DeviceEvent = LogManager.GetLogger("DeviceEvent");

        // 操作历史日志
        public static Logger OpHistory = LogManager.GetLogger("OpHistory");

        public static Logger Log = LogManager.GetLogger("Log");

        // FTP模块日志
        public static Logger Ftp = LogManager.GetLogger("Ftp");

        // 异常日志
        public static Logger Exception = LogManager.GetLogger("Exceptions");

        // 对讲模块日志
        public static Logger IntercomService = LogManager.GetLogger("IntercomService");

        public static Logger RemoteService = LogManager.GetLogger("RemoteService");

    }
}
