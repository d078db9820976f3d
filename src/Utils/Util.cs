using Torvonix.MessageBus.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Torvonix.MessageBus.Utils
{
    /// <summary>
    /// Static Variables and functions that are used through the entire API
    /// </summary>
    static class Util
    { 
        /// <summary>
        /// The instance of current transport being used.
        /// </summary>
        public static Transport GlobalTransport = null;

        #region Buffer Serializer functions
        /// <summary>
        /// Writes the dictionary to buffer.
        /// </summary>
        /// <param name="dictionary">The dictionary.</param>
        /// <param name="stream">The stream.</param>
        internal static void WriteDictionaryToBuffer(Dictionary<string, List<string>> dictionary, ref MemoryStream stream)
        {
            // Layout: an int count, then for each key the string key, an int count and that many
            // strings. The dictionary itself has no null marker.
            Util.WriteIntToBuffer(dictionary.Count, ref stream);
            foreach (string key in dictionary.Keys)
            {
                Util.WriteStringToBuffer(key, ref stream);
                Util.WriteIntToBuffer(dictionary[key].Count, ref stream);
                foreach (string str in dictionary[key]) { Util.WriteStringToBuffer(str, ref stream); }

            }
        }

        internal static void WriteStringListToBuffer(List<string> strList, ref MemoryStream stream)
        {
            if (strList == null)
            {
                // -1 marks a null list, distinct from 0 for an empty one.
                Util.WriteIntToBuffer(-1, ref stream);
                return;
            }
            Util.WriteIntToBuffer(strList.Count, ref stream);

            foreach (string str in strList)
            {
                Util.WriteStringToBuffer(str, ref stream);
            }
        }

        /// <summary>
        /// Writes the u int to buffer.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="stream">The stream.</param>
        internal static void WriteUIntToBuffer(uint value, ref MemoryStream stream)
        {
            byte[] array = BitConverter.GetBytes(value);
            // BitConverter uses the machine's byte order, so the reader must use the same order.
            // Always 4 bytes.
            stream.Write(array, 0, 4);
        }

        /// <summary>
        /// Writes the int to buffer.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="stream">The stream.</param>
        internal static void WriteIntToBuffer(int value, ref MemoryStream stream)
        {
            // Same 4-byte machine-order layout that ReadIntFromBuffer expects.
            byte[] array = BitConverter.GetBytes(value);
            stream.Write(array, 0, 4);
        }

        /// <summary>
        /// Writes the string to buffer.
        /// </summary>
        /// <param name="str">The string.</param>
        /// <param name="stream">The stream.</param>
        internal static void WriteStringToBuffer(string str, ref MemoryStream stream)
        {
            if (str == null)
            {
                // -1 marks null. An empty string writes length 0 and no bytes.
                Util.WriteIntToBuffer(-1, ref stream);
            }
            else
            {
                // UTF-16 little-endian, 2 bytes per character. The prefix counts bytes, not
                // characters: "ab" writes 4, then 4 bytes, 8 bytes in all.
                byte[] array = System.Text.Encoding.Unicode.GetBytes(str);
                Util.WriteIntToBuffer(array.Length, ref stream);
                stream.Write(array, 0, array.Length);
            }

        }

        /// <summary>
        /// One-byte length prefix. 255 marks null, and UTF-16 byte counts are always even, so real
        /// strings never produce it. Convert.ToByte throws OverflowException above 255, so at most
        /// 127 characters fit.
        /// </summary>
        internal static void WriteSmallStringToBuffer(string str, ref MemoryStream stream)
        {
            if (str == null)
            {
                stream.WriteByte(byte.MaxValue);
            }
            else
            {
                byte[] array = System.Text.Encoding.Unicode.GetBytes(str);
                stream.WriteByte(Convert.ToByte(array.Length));
                stream.Write(array, 0, array.Length);
            }
        }

        #endregion

        #region Buffer Deserializer Functions
        /// <summary>
        /// Read a dictionary from the buffer
        /// </summary>
        /// <param name="stream">The stream with bytes</param>
        /// <returns>A dictionary read from buffer </returns>
        internal static Dictionary<string, List<string>> ReadDictionaryFromBuffer(ref MemoryStream stream)
        {
            Dictionary<string, List<string>> dictionary = new Dictionary<string, List<string>>();
            // Keys are added with Add, so a duplicate or null key throws.
            int listCount = Util.ReadIntFromBuffer(ref stream);

            for (int i = 0; i < listCount; i++)
            {
                string key = Util.ReadStringFromBuffer(ref stream);
                int listLength = Util.ReadIntFromBuffer(ref stream);
                List<string> list = new List<string>();
                for (int j = 0; j < listLength; j++)
                {
                    string val = Util.ReadStringFromBuffer(ref stream);
                    list.Add(val);
                }
                dictionary.Add(key, list);
            }
            return dictionary;
        }
        /// <summary>
        /// Read a list of strings from the buffer
        /// </summary>
        /// <param name="stream">The stream with bytes</param>
        /// <returns>A list of strings read from buffer </returns>
        internal static List<string> ReadStringListFromBuffer(ref MemoryStream stream)
        {
            int listLength = Util.ReadIntFromBuffer(ref stream);
            // -1 gives null, matching WriteStringListToBuffer.
            if (listLength == -1)
            {
                return null;
            }
            List<string> list = new List<string>();

            for (int i = 0; i < listLength; i++)
            {
                string key = Util.ReadStringFromBuffer(ref stream);
                list.Add(key);
            }
            return list;
        }
        /// <summary>
        /// Read a string from the buffer
        /// </summary>
        /// <param name="stream">The stream with bytes</param>
        /// <returns>A string read from buffer </returns>
        internal static string ReadStringFromBuffer(ref MemoryStream stream)
        {
            byte[] array = new byte[4];
            // The return value of Read is not checked. Bytes that could not be read stay zero.
            stream.Read(array, 0, 4);
            int length = BitConverter.ToInt32(array, 0);

            if (length == -1)
            {
                return null;
            }
            else
            {
                byte[] strBuffer = new byte[length];
                stream.Read(strBuffer, 0, length);
                return GetStringFromByteArray(strBuffer);
            }
        }

        internal static string ReadSmallStringFromBuffer(ref MemoryStream stream)
        {
            int length = stream.ReadByte();

            // -1 means the stream ended, and 255 is the null marker written by
            // WriteSmallStringToBuffer.
            if (length == -1 || length == byte.MaxValue)
            {
                return null;
            }
            else
            {
                byte[] strBuffer = new byte[length];
                stream.Read(strBuffer, 0, length);
                return GetStringFromByteArray(strBuffer);
            }
        }

        /// <summary>
        /// Read a int from the buffer
        /// </summary>
        /// <param name="stream">The stream with bytes</param>
        /// <returns>A int read from buffer </returns>
        public static int ReadIntFromBuffer(ref MemoryStream stream)
        {
            byte[] array = new byte[4];
            // At the end of the stream the unread bytes stay zero, so the result is 0.
            stream.Read(array, 0, 4);
            return BitConverter.ToInt32(array, 0);
        }

        /// <summary>
        /// Read a uint from the buffer
        /// </summary>
        /// <param name="stream">The stream with bytes</param>
        /// <returns>A uint read from buffer </returns>
        internal static uint ReadUIntFromBuffer(ref MemoryStream stream)
        {
            byte[] array = new byte[4];
            stream.Read(array, 0, 4);
            return BitConverter.ToUInt32(array, 0);
        }

        private static string GetStringFromByteArray(byte[] strBuffer)
        {
            // Same UTF-16 encoding the writers use.
            return System.Text.Encoding.Unicode.GetString(strBuffer);
        }

    #endregion
    }
}
