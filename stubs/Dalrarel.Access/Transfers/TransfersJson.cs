// Stands in for the maker's access client library (Dalrarel.Access), which no package serves.
// Written from ZenviRel's callers; only the members they use.
using System;
using System.IO;

namespace Dalrarel.Access.Transfers
{
    /// <summary>
    /// JSON of the transfer documents. Encode is deterministic: members in ordinal name order,
    /// nulls written as null, decimals with the scale they carry (2.50 stays "2.50"), so decoding
    /// and encoding again gives the same bytes and the same SHA-256.
    /// </summary>
    public static class TransfersJson
    {
        public static byte[] Encode<T>(T value) => WireJson.Encode(value);

        /// <summary>Bodies longer than maxBytes are refused before parsing.</summary>
        public static T Decode<T>(byte[] utf8, int maxBytes)
        {
            if (utf8 != null && utf8.Length > maxBytes)
                throw new InvalidDataException("El documento de traspaso excede el tamaño permitido.");
            return WireJson.Decode<T>(utf8);
        }
    }
}
