/*
 * Reads and writes flat XML files whose root holds one child element per setting. Writes build an
 * AutoConfig root, either from a dictionary or from UpdateInfo objects, and save it over the
 * target file. Reads go from path to XDocument to root element, then into a dictionary, or from a
 * stream into an UpdateInfo. Callers share one lazily created Instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Model.Updater;

namespace Updater.Utils
{
    public class XmlHelper : IXmlHelper
    {
        private static object _insLocker = new object();
        private static XmlHelper ins = null;

        public static XmlHelper Instance
        {
            get
            {
                // The outer test skips the lock once the instance exists. The inner test stops two
                // threads that both saw null from creating two instances.
                if (ins == null)
                {
                    lock (_insLocker)
                    {
                        if (ins == null)
                        {
                            ins = new XmlHelper();
                        }
                    }
                }
                return ins;
            }
        }

        public void SaveToXml(string path, Dictionary<string, string> dic)
        {
            if (string.IsNullOrEmpty(path) || dic == null)
                return;
            XDocument doc = new XDocument();
            XElement root = new XElement("AutoConfig");
            foreach (var item in dic)
            {
                // SetElementValue adds or replaces a child named after the key. A null value
                // removes that child instead, and a key that is not a valid XML name throws.
                root.SetElementValue(item.Key, item.Value);
            }
            root.Save(path);
        }

        public void SaveToXml(string path, List<UpdateInfo> info)
        {
            if (string.IsNullOrEmpty(path) || info == null)
                return;

            XDocument doc = new XDocument();
            XElement root = new XElement("AutoConfig");

            // Every item writes the same element names, so each one overwrites the last and the
            // file keeps only the final item's values. Saving UUIDs "a" then "b" leaves only "b",
            // and a null property removes its element.
            foreach (var item in info)
            {
                root.SetElementValue("UUID", item.UUID);
                root.SetElementValue("Version", item.Version);
                root.SetElementValue("UpdateContent", item.UpdateContent);
                root.SetElementValue("DownLoadUrl", item.DownLoadUrl);
                root.SetElementValue("Time", item.Time);
                root.SetElementValue("Size", item.Size);
                root.SetElementValue("DownloadFileUnit", item.DownloadFileUnit);
                root.SetElementValue("SoftName", item.SoftName);
                root.SetElementValue("AutoUpdateToolUrl", item.AutoUpdateToolUrl);
                root.SetElementValue("ToolVersion", item.ToolVersion);
                root.SetElementValue("RecordAddTime", item.RecordAddTime);
                root.SetElementValue("Status", item.Status);
                root.SetElementValue("IsReturnStatus", item.IsReturnStatus);
                root.SetElementValue("DoneTime", item.DoneTime);
                root.SetElementValue("UsedTimes", item.UsedTimes);
                root.SetElementValue("DeviceExitPassword", item.DeviceExitPassword);
                root.SetElementValue("VersionXml", item.VersionXml);
            }
            root.Save(path);
        }

        public XDocument ReadFromXml(string path)
        {
            try
            {
                // A missing file and any load error, such as malformed XML, both give null, so
                // callers cannot tell them apart.
                if (!File.Exists(path))
                {
                    return null;
                }

                XDocument doc = XDocument.Load(path);
                return doc;

            }
            catch (Exception)
            {

            }
            return null;
        }

        public XElement ReadFromXml(XDocument document)
        {
            if (document == null)
            {
                return null;
            }
            XElement root = document.Root;
            return root;
        }

        public Dictionary<string, string> ReadConfigOfManuscript(string path)
        {
            Dictionary<string, string> dics = new Dictionary<string, string>();
            var doc = ReadFromXml(path);
            var xml = ReadFromXml(doc);
            // A missing or unreadable file gives null, while a root with no children gives an
            // empty dictionary.
            if (xml == null)
                return null;
            var res = xml.Elements();
            foreach (var item in res)
            {
                // Element names become the keys, so two children with the same name make Add
                // throw.
                dics.Add(item.Name.ToString(), item.Value);
            }
            return dics;
        }

        public UpdateInfo ReadVersionConfig(Stream s)
        {
            // Unlike the path overload, load errors from the stream are not caught and reach the
            // caller.
            var doc = XDocument.Load(s);
            var xml = ReadFromXml(doc);

            if (xml == null)
                return null;
            var res = xml.Elements();

            // Each property takes the value of the first root child with the matching unqualified
            // name. First throws if any of the 17 names is absent, so a file saved with a null
            // property cannot be read back here.
            var config = new UpdateInfo()
            {
                UUID= res.
                Where(p => p.Name == "UUID").
                Select(x => x.Value).First(),
                DownLoadUrl = res.
                Where(p => p.Name == "DownLoadUrl").
                Select(x => x.Value).First(),
                Version = res.

                Where(p => p.Name == "Version").
                Select(x => x.Value).First(),
                Size = res.
                Where(p => p.Name == "Size").
                Select(x => x.Value).First(),
                Time = res.
                Where(p => p.Name == "Time").
                Select(x => x.Value).First(),
                UpdateContent = res.
                Where(p => p.Name == "UpdateContent").
                Select(x => x.Value).First(),
                DownloadFileUnit = res.
                Where(p => p.Name == "DownloadFileUnit").
                Select(x => x.Value).First(),
                SoftName = res.
                Where(p => p.Name == "SoftName").
                Select(x => x.Value).First(),
                AutoUpdateToolUrl = res.
                Where(p => p.Name == "AutoUpdateToolUrl").
                Select(x => x.Value).First(),
                ToolVersion = res.
                Where(p => p.Name == "ToolVersion").
                Select(x => x.Value).First(),
                RecordAddTime = res.
                Where(p => p.Name == "RecordAddTime").
                Select(x => x.Value).First(),
                Status = res.
                Where(p => p.Name == "Status").
                Select(x => x.Value).First(),
                IsReturnStatus = res.
                Where(p => p.Name == "IsReturnStatus").
                Select(x => x.Value).First(),
                DoneTime = res.
                Where(p => p.Name == "DoneTime").
                Select(x => x.Value).First(),
                UsedTimes = res.
                Where(p => p.Name == "UsedTimes").
                Select(x => x.Value).First(),
                DeviceExitPassword = res.
                Where(p => p.Name == "DeviceExitPassword").
                Select(x => x.Value).First(),
                VersionXml= res.
                Where(p => p.Name == "VersionXml").
                Select(x => x.Value).First(),
            };
            return config;
        }
    }
}
