using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace MyMediaEchoService
{
    /// <summary>
    /// Reads and writes the data files (*.xml) with the DataContractSerializer.
    /// </summary>
    public static class PersistanceManager
    {
        static readonly object _fileLock = new object();

        /// <summary>
        /// Writes the object to the file. The object is serialized before the file is touched, so a failure (which throws)
        /// leaves the previous file in place.
        /// </summary>
        public static void SerializeObject<T>(T serializableObject, string fileName)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(ms, new XmlWriterSettings { Indent = true }))
                {
                    new DataContractSerializer(typeof(T)).WriteObject(writer, serializableObject);
                }
                lock (_fileLock)
                {
                    File.WriteAllBytes(fileName, ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Reads the object from the file; default (null) when the file is missing or cannot be read.
        /// </summary>
        public static T DeSerializeObject<T>(string fileName)
        {
            try
            {
                byte[] data;
                lock (_fileLock)
                {
                    data = File.ReadAllBytes(fileName);
                }
                using (XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(data, XmlDictionaryReaderQuotas.Max))
                {
                    return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Cannot read " + fileName + " - " + ex.Message);
                return default(T);
            }
        }
    }
}
