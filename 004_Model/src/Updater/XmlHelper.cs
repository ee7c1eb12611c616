/*
 * Reads and writes flat XML files whose root holds one child element per setting, through one
 * lazily created shared instance. Both save methods build an AutoConfig root and overwrite the
 * file at the path. On the read side, the path overload of ReadFromXml loads a document and the
 * document overload returns its root. ReadConfigOfManuscript chains the two into a name-to-value
 * dictionary, and ReadVersionConfig maps a stream's root onto one UpdateInfo.
 */
#region using

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

#endregion

namespace Model.Updater
{
    public class XmlHelper : IXmlHelper
    {
        private static XmlHelper ins;

        public static XmlHelper Instance
        {
            get
            {
                // The outer test skips the lock once the instance exists. The inner test stops two
                // threads that both saw null from each creating an instance.
                if (ins == null)
                {
                    lock (_insLocker)
                    {
                        if (ins == null) ins = new XmlHelper();
                    }
                }

                return ins;
            }
        }

        public void SaveToXml(string path, Dictionary<string, string> dic)
        {
            // A null or empty path, or a null dictionary, writes nothing and returns without an
            // error.
            if (string.IsNullOrEmpty(path) || dic == null)
            {
                return;
            }

            var doc = new XDocument();
            var xElement = new XElement("AutoConfig");
            // SetElementValue with a null value removes that child, so null entries are left out
            // of the file. A key that is not a valid XML name throws.
            foreach (var item in dic) xElement.SetElementValue(item.Key, item.Value);
            xElement.Save(path);
        }

        public void SaveToXml(string path, List<UpdateInfo> info)
        {
            if (string.IsNullOrEmpty(path) || info == null)
            {
                return;
            }

            var doc = new XDocument();
            var xElement = new XElement("AutoConfig");
            // Each pass sets the same seventeen child elements, so every item overwrites the one
            // before it. With two items, only the second item's values reach the file. An empty
            // list writes an empty AutoConfig root.
            foreach (var variable in info)
            {
                xElement.SetElementValue("UUID", variable.UUID);
                xElement.SetElementValue("Version", variable.Version);
                xElement.SetElementValue("UpdateContent", variable.UpdateContent);
                xElement.SetElementValue("DownLoadUrl", variable.DownLoadUrl);
                xElement.SetElementValue("Time", variable.Time);
                xElement.SetElementValue("Size", variable.Size);
                xElement.SetElementValue("DownloadFileUnit", variable.DownloadFileUnit);
                xElement.SetElementValue("SoftName", variable.SoftName);
                xElement.SetElementValue("AutoUpdateToolUrl", variable.AutoUpdateToolUrl);
                xElement.SetElementValue("ToolVersion", variable.ToolVersion);
                xElement.SetElementValue("RecordAddTime", variable.RecordAddTime);
                xElement.SetElementValue("Status", variable.Status);
                xElement.SetElementValue("IsReturnStatus", variable.IsReturnStatus);
                xElement.SetElementValue("DoneTime", variable.DoneTime);
                xElement.SetElementValue("UsedTimes", variable.UsedTimes);
                xElement.SetElementValue("DeviceExitPassword", variable.DeviceExitPassword);
                xElement.SetElementValue("VersionXml", variable.VersionXml);
            }


            xElement.Save(path);
        }

        public XDocument ReadFromXml(string path)
        {
            try
            {
                // A missing file, a null path (File.Exists returns false) and any load error all
                // return null instead of throwing.
                if (!File.Exists(path)) return null;

                var xDocument = XDocument.Load(path);
                return xDocument;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public XElement ReadFromXml(XDocument document)
        {
            if (document == null) return null;

            var root = document.Root;
            return root;
        }

        public Dictionary<string, string> ReadConfigOfManuscript(string path)
        {
            var dic = new Dictionary<string, string>();
            var xDocument = ReadFromXml(path);
            var root = ReadFromXml(xDocument);
            // Null here means the file was missing or unreadable, so callers get null, not an
            // empty dictionary.
            if (root == null) return null;

            var properties = root.Elements();
            // Add throws when two children share a name. A child with nested elements contributes
            // the joined text of all its descendants.
            foreach (var property in properties) dic.Add(property.Name.ToString(), property.Value);

            return dic;
        }

        public UpdateInfo ReadVersionConfig(Stream s)
        {
            // Unlike the path overload, a malformed stream throws here instead of returning null.
            var xDocument = XDocument.Load(s);
            var root = ReadFromXml(xDocument);

            if (root == null) return null;

            var properties = root.Elements();
            // Each field takes the first child with that name, and First throws if that child is
            // absent, so all seventeen elements must exist. Because the list saver drops
            // properties whose value is null, reading back such a file fails.
            var info = new UpdateInfo
            {
                UUID = properties.Where(p => p.Name == "UUID").Select(x => x.Value).First(),
                DownLoadUrl = properties.Where(p => p.Name == "DownLoadUrl").Select(x => x.Value).First(),
                Version = properties.Where(p => p.Name == "Version").Select(x => x.Value).First(),
                Size = properties.Where(p => p.Name == "Size").Select(x => x.Value).First(),
                Time = properties.Where(p => p.Name == "Time").Select(x => x.Value).First(),
                UpdateContent = properties.Where(p => p.Name == "UpdateContent").Select(x => x.Value).First(),
                DownloadFileUnit = properties.Where(p => p.Name == "DownloadFileUnit").Select(x => x.Value).First(),
                SoftName = properties.Where(p => p.Name == "SoftName").Select(x => x.Value).First(),
                AutoUpdateToolUrl = properties.Where(p => p.Name == "AutoUpdateToolUrl").Select(x => x.Value).First(),
                ToolVersion = properties.Where(p => p.Name == "ToolVersion").Select(x => x.Value).First(),
                RecordAddTime = properties.Where(p => p.Name == "RecordAddTime").Select(x => x.Value).First(),
                Status = properties.Where(p => p.Name == "Status").Select(x => x.Value).First(),
                IsReturnStatus = properties.Where(p => p.Name == "IsReturnStatus").Select(x => x.Value).First(),
                DoneTime = properties.Where(p => p.Name == "DoneTime").Select(x => x.Value).First(),
                UsedTimes = properties.Where(p => p.Name == "UsedTimes").Select(x => x.Value).First(),
                DeviceExitPassword =
                    properties.Where(p => p.Name == "DeviceExitPassword").Select(x => x.Value).First(),
                VersionXml = properties.Where(p => p.Name == "VersionXml").Select(x => x.Value).First()
            };


            return info;
        }

        /// <summary>
        /// Static initializers run before the Instance getter can be used, so this lock exists even
        /// though it is declared last.
        /// </summary>
        private static readonly object _insLocker = new object();
    }
}
