using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;

namespace AppUpdateLib
{
    /// <summary>
    /// 数据缓冲处理：XML序列化、GZip压缩及更新包解压
    /// </summary>
    internal static class BufferHelper
    {
        /// <summary>
        /// The serializer is built from the runtime type of obj, so a null obj throws here. Data
        /// written this way reads back only through the same type.
        /// </summary>
        public static byte[] XmlBufferSerialize(object obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new XmlSerializer(obj.GetType()).Serialize(ms, obj);
                return ms.ToArray();
            }
        }

        public static object XmlBufferDeserialize(byte[] data, Type type)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                return new XmlSerializer(type).Deserialize(ms);
            }
        }

        public static byte[] GzipCompress(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(ms, CompressionMode.Compress))
                {
                    gzip.Write(data, 0, data.Length);
                }
                // ToArray runs only after the GZipStream is disposed, because disposing writes the
                // last compressed block and the GZip footer. Reading before that gives truncated
                // data.
                return ms.ToArray();
            }
        }

        public static byte[] GzipDecompress(byte[] data)
        {
            // Disposing the GZipStream also disposes the MemoryStream it wraps.
            using (GZipStream gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream ms = new MemoryStream())
            {
                gzip.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// 解压更新包：GZip压缩的FileBagData数组(二进制序列化)
        /// </summary>
        public static FileBagData[] DecompressFolder(byte[] data)
        {
            // An update package is a GZip stream around a binary-serialized FileBagData array, so
            // it is decompressed before it is deserialized.
            using (MemoryStream ms = new MemoryStream(GzipDecompress(data)))
            {
                return (FileBagData[])new BinaryFormatter().Deserialize(ms);
            }
        }
    }
}
