/*
 * Converts objects to and from XML with XmlSerializer, as strings or as files. Save writes to a
 * side file with a ".copy" suffix first, then copies it over the target and deletes it. Load reads
 * that side file first when it exists and falls back to the target, so data from an interrupted
 * save can still be loaded.
 */
using System;
using System.Text;
using System.IO;

using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Ixririo.Lib {
    public class SerializeUtil {

        public static string Serialize(object obj, Type type) {
            var str = new StringBuilder();
            var settings = new XmlWriterSettings();
            settings.Indent = false;
            settings.Encoding = Encoding.UTF8;
            var serializer = new XmlSerializer(type);
            using (var writer = XmlWriter.Create(str, settings)) {
                serializer.Serialize(writer, obj);
            }
            return str.ToString();
        }

        public static void Save(string filePath, object obj, Type type) {
            var settings = new XmlWriterSettings();
            settings.Indent = false;
            settings.Encoding = Encoding.UTF8;
            var serializer = new XmlSerializer(type);
            var tmpPath = filePath + ".copy";
            using (var writer = XmlWriter.Create(tmpPath, settings)) {
                serializer.Serialize(writer, obj);
            }
            // The target is overwritten only after the side file is fully written, and the side
            // file stays until the copy succeeds.
            File.Copy(tmpPath, filePath, true);
            File.Delete(tmpPath);
        }

        public static object DeSerialize(string str, Type type) {
            var serializer = new XmlSerializer(type);
            using (var reader = new StringReader(str)) {
                return serializer.Deserialize(reader);
            }
        }

        public static object Load(string filePath, Type type) {
            var tmpPath = filePath + ".copy";
            if (File.Exists(tmpPath)) {
                // A side file that fails to parse is ignored, and the target is tried instead.
                try {
                    return LoadInternal(tmpPath, type);
                } catch {}
            }
            if (File.Exists(filePath) == false) {
                // Returns null when there is no target file. Errors while reading the target are
                // not caught.
                return null;
            }
            return LoadInternal(filePath, type);
        }

        private static object LoadInternal(string filePath, Type type) {
            var serializer = new XmlSerializer(type);
            using (var reader = new FileStream(filePath, FileMode.Open, FileAccess.Read)) {
                return serializer.Deserialize(reader);
            }
        }

    }

}
