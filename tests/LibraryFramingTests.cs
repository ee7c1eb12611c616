/*
 * Reaches the libraries' non-public members through reflection and feeds them crafted input
 * directly, with no device or server involved. Each overload is picked by the runtime types of its
 * arguments. A8 frames are built in the layout the reply check expects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using EFTECRCOMDLL;
using Helper;
using Xunit;

namespace Tests
{
    // The A8 terminal's EFT-ECR reply check (002), a frame after leftover bytes included; its log's
    // time stamps; the protocols the SOAP helper (003) leaves enabled.
    public class LibraryFramingTests
    {
        /// <summary>
        /// Argument types come from a.GetType(), so a null argument throws before any lookup; pass
        /// null as target for static members.
        /// </summary>
        static object Call(Type type, object target, string name, params object[] args) =>
            type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance,
                null, args.Select(a => a.GetType()).ToArray(), null).Invoke(target, args);

        /// <summary>
        /// A frame is '@', then the MD5 of the payload's UTF-8 bytes as 32 uppercase hex digits,
        /// then the payload itself.
        /// </summary>
        static string A8Frame(string payload) =>
            "@" + string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(payload)).Select(b => b.ToString("X2"))) + payload;

        [Fact]
        public void A8ReplyIsAcceptedOnlyWhenItsMd5Matches()
        {
            var ecr = new ComPortController(false);
            Func<string, object> check = s => Call(typeof(ComPortController), ecr, "checkMD5", s);
            // The non-ASCII text makes the hash cover multi-byte UTF-8 characters.
            var json = "{\"STATUS\":\"Approved\",\"AMT\":12.5,\"MSG\":\"交易\"}";
            var frame = A8Frame(json);

            // An accepted frame gives back the payload alone, without the '@' and the hash.
            Assert.Equal(json, check(frame));
            Assert.Null(check(frame.Replace("12.5", "99.5"))); // payload altered
            Assert.Null(check(json));                          // no '@' at all
            // the tail of an earlier cut-off frame still in the buffer before the resent frame
            Assert.Equal(json, check("5,\"MSG\":\"x\"}" + frame));
        }

        [Fact]
        public void A8LogStampsAMessageOfLineBreaksOnly()
        {
            // The type is looked up by name in the library's assembly, not referenced directly.
            var debug = typeof(ComPortController).Assembly.GetType("EFTECRCOMDLL.Debug");

            // A message made only of CR LF leaves nothing after the stamp's "] : ".
            Assert.EndsWith("] : ", (string)Call(debug, null, "TimeStamp", "\r\n"));
            Assert.EndsWith("] : <<  >>", (string)Call(debug, null, "TimeStampTitle", "\n"));
        }

        [Fact]
        public void SoapCallLeavesSsl3Disabled()
        {
            HttpWebRequestHelper.CreateHttpResponse("http://127.0.0.1:1/IoTService.svc", "IIoTService",
                new Dictionary<object, object> { { "JsonData", "{}" } }, "DeviceOperation", 2000);

            // Masking with Ssl3 gives zero only when that flag is off, whatever other protocols
            // are set.
            Assert.Equal((SecurityProtocolType)0, ServicePointManager.SecurityProtocol & SecurityProtocolType.Ssl3);
        }
    }
}
