// Stands in for the maker's access client library (Dalrarel.Access), which no package serves.
// Written from ZenviRel's callers; only the members they use.
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Dalrarel.Access
{
    /// <summary>
    /// UTF-8 JSON for request and reply bodies. Members are written with their property names in
    /// ordinal order, so equal values always give equal bytes.
    /// </summary>
    public static class WireJson
    {
        public static byte[] Encode<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A body that is not JSON of T, or is empty or the literal null, throws
        /// InvalidDataException.
        /// </summary>
        public static T Decode<T>(byte[] utf8)
        {
            if (utf8 == null || utf8.Length == 0) throw new InvalidDataException("La respuesta está vacía.");
            object value;
            try
            {
                using (var stream = new MemoryStream(utf8, false))
                    value = new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
            catch (Exception ex) when (ex is SerializationException || ex is System.Xml.XmlException || ex is FormatException || ex is OverflowException || ex is InvalidCastException)
            {
                throw new InvalidDataException("La respuesta no tiene un formato válido.", ex);
            }
            if (value == null) throw new InvalidDataException("La respuesta no contiene datos.");
            return (T)value;
        }
    }
}
