/*
 * Creates random file names that are unused at the moment of checking, deletes files with retries,
 * and writes or reads objects as XML. Writing goes through OsUtils.Serialize. Reading opens the
 * file, optionally unwraps a GZip layer, decodes the text with OsSettings.Encoding and hands it to
 * OsUtils.Deserialize. That call uses a DataContractSerializer whose input is filtered by
 * CustomXmlReader, which makes matching namespaces read as if they were absent.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;

namespace WelveMex.Common
{
    public static class OsFile
    {
        public static string GetRandomFileName() => Path.GetRandomFileName();

        /// <summary>
        /// The existence check tests the name inside the given directory.
        /// </summary>
        public static string GetRandomFileName(string directory)
        {
            string fileName;
            // Draws names until one does not exist in the directory, then returns the full
            // combined path rather than the bare name.
            do fileName = GetRandomFileName();
            while (File.Exists(Path.Combine(directory, fileName)));
            return Path.Combine(directory, fileName);
        }

        /// <summary>
        /// Path.ChangeExtension replaces the random name's own extension; for example,
        /// "k3j2x1qa.b4z" with "txt" becomes "k3j2x1qa.txt". A leading dot in extensionName is
        /// optional.
        /// </summary>
        public static string GetRandomFileNameWithExtension(string extensionName) => Path.ChangeExtension(Path.GetRandomFileName(), extensionName);
        public static string GetRandomFileNameWithExtension(string directory, string extensionName)
        {
            string fileName;
            do fileName = GetRandomFileNameWithExtension(extensionName);
            while (File.Exists(Path.Combine(directory, fileName)));
            return Path.Combine(directory, fileName);
        }

        /// <summary>
        /// Retries File.Delete through OsUtils.RepeatUntilSuccessfulWithSleep, treating the file's
        /// absence as success. The 1 and 100 arguments are passed straight to that helper, and the
        /// bool result comes from it.
        /// </summary>
        public static bool DeleteFile(string filePath) => OsUtils.RepeatUntilSuccessfulWithSleep(() => File.Delete(filePath), () => !File.Exists(filePath), 1, 100);

        public static void ObjectToXmlFile<T>(T value, string filePath, XmlWriterSettings settings = null) => ObjectToXmlFile(typeof(T), value, filePath, settings);
        public static void ObjectToXmlFile(System.Type valueType, object value, string filePath, XmlWriterSettings settings = null)
        {
            // FileMode.Create truncates an existing file, and FileShare.Read lets other readers
            // open the file while it is being written.
            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var fileWriter = new StreamWriter(fileStream))
            {
                // A StreamWriter created without an encoding writes UTF-8, whereas XmlToObject
                // decodes with OsSettings.Encoding, so the two agree only while that setting is
                // UTF-8. This method never compresses, so files it writes must be read with
                // isCompress false.
                fileWriter.Write(OsUtils.Serialize(valueType, value, settings, null));
            }
        }

        /// <summary>
        /// File to Object
        /// </summary>
        /// <typeparam name="T">Type of Object</typeparam>
        /// <param name="filePath">File Path</param>
        /// <param name="isCompress">Check decompress</param>
        public static T XmlToObject<T>(string filePath, bool isCompress = false) where T : class
        {
            // A null path or a missing file throws before the try block, so those exceptions reach
            // the caller unchanged. Any failure inside the try, such as a bad GZip header or a
            // deserialization error, is replaced by FileFormatException.
            if (filePath is null) throw new System.ArgumentNullException();
            if (!File.Exists(filePath)) throw new FileNotFoundException();

            try
            {
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    // With isCompress set, the bytes are read through GZipStream, so the file must
                    // hold GZip-compressed XML. Otherwise the plain bytes are decoded directly.
                    if (isCompress)
                    {
                        using (var gzipStream = new GZipStream(fileStream, CompressionMode.Decompress))
                        using (var fileReader = new StreamReader(gzipStream, OsSettings.Encoding))
                            return ReadFile<T>(fileReader);
                    }
                    using (var fileReader = new StreamReader(fileStream, OsSettings.Encoding))
                        return ReadFile<T>(fileReader);
                }
            }
            catch { throw new FileFormatException(); }
        }

        internal static T ReadFile<T>(StreamReader fileReader) where T : class
        {
            var fileText = fileReader.ReadToEnd();
            // ReadToEnd loads the whole file. Text that OsUtils.IsEmpty(..., false) reports as
            // empty returns null without deserializing.
            return OsUtils.IsEmpty(fileText, false) ? null : OsUtils.Deserialize<T>(
                stream =>
                {
                    // The callback reads the stream handed to it by OsUtils.Deserialize, and the
                    // serializer reads through CustomXmlReader so that namespace lookups pass
                    // through its filter. A result that is not a T becomes null through the as
                    // cast.
                    var serializer = new DataContractSerializer(typeof(T));
                    using (var xmlReader = XmlReader.Create(stream))
                    using (var customXmlReader = new CustomXmlReader(xmlReader))
                    return serializer.ReadObject(customXmlReader) as T;
                }, fileText, null);
        }


        /// <summary>
        /// Since we serialize all the .NET classes with full namespace in the xml tag, after we made namespace changes, it breaks the deserialization and even break the application if old data still remains on the device.
        /// There are 2 options to handle this issue: 1. clean up all the old files before upgrading the app. 2. handle deserializations and remove the old namespaces in the xml.
        /// The changes are for option 2 which saves us from writing additional code for data migration.
        /// </summary>
        private class CustomXmlReader : XmlReader
        {
            /// <summary>
            /// The wrapped reader does all the real parsing. Every member except the namespace
            /// overrides forwards to it unchanged.
            /// </summary>
            XmlReader inner;

            /// <summary>
            /// This is matched as a prefix, so any namespace URI that begins with this string,
            /// including one with further segments, is treated as empty.
            /// </summary>
            private const string RemoveNameSpace = "http://schemas.datacontract.org/2004/07/WelveMex.ClickerAce";

            public CustomXmlReader(XmlReader inner)
            {
                this.inner = inner;
            }

            /// <summary>
            /// Prefix resolution uses the same filter, so a prefix bound to a matching namespace
            /// resolves to an empty URI.
            /// </summary>
            public override string LookupNamespace(string prefix)
            {
                string namespaceUri = this.inner.LookupNamespace(prefix);
                if (namespaceUri?.StartsWith(RemoveNameSpace) ?? false)
                {
                    return @"";
                }

                return namespaceUri;
            }

            /// <summary>
            /// For the current node, a namespace that starts with RemoveNameSpace is reported as
            /// empty, so the serializer sees such nodes as having no namespace.
            /// </summary>
            public override string NamespaceURI => inner?.NamespaceURI?.StartsWith(RemoveNameSpace) ?? false ? string.Empty : inner.NamespaceURI;

            #region implementation
            public override int AttributeCount => this.inner.AttributeCount;
            public override string BaseURI => this.inner.BaseURI;
            public override void Close() => this.inner.Close();
            public override int Depth => this.inner.Depth;
            public override bool EOF => this.inner.EOF;
            public override string GetAttribute(int i) => this.inner.GetAttribute(i);
            public override string GetAttribute(string name, string namespaceURI) => this.inner.GetAttribute(name, namespaceURI);
            public override string GetAttribute(string name) => this.inner.GetAttribute(name);
            public override bool IsEmptyElement => this.inner.IsEmptyElement;
            public override string LocalName => this.inner.LocalName;
            public override bool MoveToAttribute(string name, string ns) => this.inner.MoveToAttribute(name, ns);
            public override bool MoveToAttribute(string name) => this.inner.MoveToAttribute(name);
            public override bool MoveToElement() => this.inner.MoveToElement();
            public override bool MoveToFirstAttribute() => this.inner.MoveToFirstAttribute();
            public override bool MoveToNextAttribute() => this.inner.MoveToNextAttribute();
            public override XmlNameTable NameTable => this.inner.NameTable;
            public override object ReadElementContentAs(System.Type returnType, IXmlNamespaceResolver namespaceResolver, string localName, string namespaceURI)
            {
                return this.inner.ReadElementContentAs(returnType, namespaceResolver, localName, namespaceURI);
            }
            public override object ReadElementContentAsObject(string localName, string namespaceURI)
            {
                return this.inner.ReadElementContentAsObject(localName, namespaceURI);
            }
            public override XmlReader ReadSubtree()
            {
                return this.inner.ReadSubtree();
            }
            public override XmlNodeType NodeType => this.inner.NodeType;
            public override string Prefix => this.inner.Prefix;
            public override bool Read() => this.inner.Read();
            public override bool ReadAttributeValue() => this.inner.ReadAttributeValue();
            public override ReadState ReadState => this.inner.ReadState;
            public override void ResolveEntity() => this.inner.ResolveEntity();
            public override string Value => this.inner.Value;
            #endregion
        }
    }
}
