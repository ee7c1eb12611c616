using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using EFTECRCOMDLL;
using Model.Updater;
using SerialPortRequest;
using Xunit;

namespace Tests
{
    // Framing rules of the two A8 terminal paths (002, 005) and the updater's VersionConfig.xml (004).
    public class LibraryFramingTests
    {
        static object Call(Type type, object target, string name, params object[] args) =>
            type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance,
                null, args.Select(a => a.GetType()).ToArray(), null).Invoke(target, args);

        static string A8Frame(string payload) =>
            "@" + string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(payload)).Select(b => b.ToString("X2"))) + payload;

        [Fact]
        public void A8ReplyIsAcceptedOnlyWhenItsMd5Matches()
        {
            var ecr = new ComPortController(false);
            Func<string, object> check = s => Call(typeof(ComPortController), ecr, "checkMD5", s);
            var json = "{\"STATUS\":\"Approved\",\"AMT\":12.5,\"MSG\":\"交易\"}";
            var frame = A8Frame(json);

            Assert.Equal(json, check(frame));
            Assert.Null(check(frame.Replace("12.5", "99.5"))); // payload altered
            Assert.Null(check(json));                          // no '@' at all
            // the tail of an earlier cut-off frame still in the buffer before the resent frame
            Assert.Equal(json, check("5,\"MSG\":\"x\"}" + frame));
        }

        [Fact]
        public void SposRequestFrameIsCaLengthUtf8JsonFe()
        {
            Func<string, byte[]> frame = s => (byte[])Call(typeof(OBDEVANInvoke), null, "strToHexByte",
                Call(typeof(OBDEVANInvoke), null, "StringToHexString", s, Encoding.UTF8, s.Length));

            var json = "{\"name\":\"spos.cancel\"}";
            Assert.Equal(new byte[] { 0xCA, 0x00, (byte)json.Length }.Concat(Encoding.UTF8.GetBytes(json)).Concat(new byte[] { 0xFE }),
                frame(json));

            var longJson = "{\"name\":\"spos.sales\",\"payload\":\"" + new string('9', 300) + "\"}";
            var bytes = frame(longJson);
            Assert.Equal(longJson.Length, bytes[1] << 8 | bytes[2]);
            Assert.Equal(longJson.Length + 4, bytes.Length);
        }

        [Fact]
        public void SposReplyDropsTheThreeHeaderBytesAndDecodesUtf8()
        {
            Func<byte[], object> read = b => Call(typeof(OBDEVANInvoke), null, "HexStringToString",
                string.Concat(b.Select(x => x.ToString("X2") + " ")), Encoding.UTF8);
            var json = "{\"result\":200,\"payload\":{\"msg\":\"成功\"}}";
            var body = Encoding.UTF8.GetBytes(json);

            Assert.Equal(json, read(new byte[] { 0xCA, 0x00, (byte)body.Length }.Concat(body).ToArray()));
            Assert.Equal("", read(new byte[] { 0xCA, 0x00 })); // too short for a header
        }

        [Fact]
        public void VersionConfigNeedsAllSeventeenElements()
        {
            var names = new[] { "UUID", "Version", "UpdateContent", "DownLoadUrl", "Time", "Size", "DownloadFileUnit",
                "SoftName", "AutoUpdateToolUrl", "ToolVersion", "RecordAddTime", "Status", "IsReturnStatus", "DoneTime",
                "UsedTimes", "DeviceExitPassword", "VersionXml" };
            Func<string[], Stream> xml = ns => new MemoryStream(Encoding.UTF8.GetBytes(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><AutoConfig>" + string.Concat(ns.Select(n => $"<{n}>{n}-v</{n}>")) + "</AutoConfig>"));

            var info = XmlHelper.Instance.ReadVersionConfig(xml(names));
            foreach (var n in names) Assert.Equal(n + "-v", typeof(UpdateInfo).GetProperty(n).GetValue(info));

            Assert.Throws<InvalidOperationException>(() => XmlHelper.Instance.ReadVersionConfig(xml(names.Where(n => n != "Status").ToArray())));
        }
    }
}
