using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace ALBETO.MK.Utils
{
    /// <summary>
    /// シリアライズ・デシリアライズ処理を行うクラス
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public static class Serializer<T> where T : class
    {
        /// <summary>
        /// T以外に格納されている型（DataContractSerializerはこれ以外の型を知らない）
        /// </summary>
        public static IEnumerable<Type> KnownTypes { get; set; } = Type.EmptyTypes;

        /// <summary>
        /// ファイルにシリアライズを行う
        /// </summary>
        /// <param name="t"></param>
        /// <param name="fileName"></param>
        public static void SerializeToFile(T t, string fileName)
        {
            // FileMode.Create truncates an existing file. The stream is closed even if
            // serialization throws.
            using (var fileStream = new FileStream(fileName, FileMode.Create))
            {
                SerializeToStream(t, fileStream);
                fileStream.Close();
            }
        }

        /// <summary>
        /// ファイルからデシリアライズ
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static T DeserializeFromFile(string fileName)
        {
            // FileMode.Open throws FileNotFoundException when the file is missing. A failed read
            // still closes the stream.
            using (FileStream fileStream = new FileStream(fileName, FileMode.Open))
            {
                var t = DeserializeFromStream(fileStream);
                fileStream.Close();
                return t;
            }
        }

        /// <summary>
        /// ストリームにシリアライズ
        /// </summary>
        /// <param name="t"></param>
        /// <param name="stream"></param>
        public static void SerializeToStream(T t, Stream stream)
        {
            // DataContractSerializer writes public read/write properties of types without
            // [DataContract], and honours [Serializable] fields on types that carry it. Values
            // whose type is not T itself must be among KnownTypes.
            var serializer = new DataContractSerializer(typeof(T), KnownTypes);
            serializer.WriteObject(stream, t);
        }

        /// <summary>
        /// ストリームからデシリアライズ
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static T DeserializeFromStream(Stream stream)
        {
            var serializer = new DataContractSerializer(typeof(T), KnownTypes);
            // The "as" cast returns null if the stored root is not a T, rather than throwing.
            return serializer.ReadObject(stream) as T;
        }
    }
}
