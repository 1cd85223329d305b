/*
 * Key and value settings kept in one small XML file, the same format for every program of the
 * older version: Configure writes the Server, Client and proxy files with it and keeps its own
 * choices in the user's file, the viewer reads its file with it. Get answers "" for a key that is
 * not there; Dispose saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace RemoteSupport.Common
{
    public class UserSettings : IDisposable
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        /// <summary>
        /// The user's own settings file, RemoteSupport\RemoteSupport.Configure.config under the
        /// roaming application data folder.
        /// </summary>
        public UserSettings()
            : this(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RemoteSupport"), "RemoteSupport.Configure.config"))
        {
        }

        public UserSettings(string path)
        {
            _path = path;
            if (!File.Exists(path))
                return;
            var document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(path);
            foreach (XmlElement add in document.SelectNodes("/configuration/appSettings/add"))
                _values[add.GetAttribute("key")] = add.GetAttribute("value");
        }

        public string Get(string key)
        {
            string value;
            return _values.TryGetValue(key, out value) ? value : "";
        }

        public void Set(string key, string value)
        {
            _values[key] = value ?? "";
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            var settings = new XmlWriterSettings { Indent = true };
            using (XmlWriter writer = XmlWriter.Create(_path, settings))
            {
                writer.WriteStartElement("configuration");
                writer.WriteStartElement("appSettings");
                foreach (KeyValuePair<string, string> pair in _values)
                {
                    writer.WriteStartElement("add");
                    writer.WriteAttributeString("key", pair.Key);
                    writer.WriteAttributeString("value", pair.Value);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }

        public void Dispose()
        {
            Save();
        }
    }
}
