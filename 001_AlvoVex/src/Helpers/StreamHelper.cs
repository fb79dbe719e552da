/*
 * Converts between streams, strings and byte arrays. Text is encoded as UTF-8 when going into a
 * stream, and null input yields an empty result or null rather than throwing.
 */
using System;
using System.IO;
using System.Text;

namespace AlvoVex.Helpers
{
    public static class StreamHelper
    {
        public static string ConvertStreamToString(Stream stream)
        {
            string result = string.Empty;

            if (stream != null)
            {
                // Disposing the reader closes the stream passed in.
                using (var sr = new StreamReader(stream))
                {
                    result = sr.ReadToEnd();
                }
            }

            return result;
        }
        public static Stream ConvertStringToStream(string text)
        {
            if (text != null)
            {
                Byte[] byteArray = Encoding.UTF8.GetBytes(text);
                return new MemoryStream(byteArray);
            }
            return new MemoryStream();
        }

        public static Stream ConvertByteArrayToStream(byte[] data)
        {
            return new MemoryStream(data);
        }

        public static byte[] ConvertStreamToBytes(this Stream stream)
        {
            if (stream == null)
            {
                return null;
            }

            // A MemoryStream hands back its whole content regardless of its position. Any other
            // stream is copied only from its current position to the end.
            if (stream is MemoryStream memoryStream && memoryStream != null)
            {
                return memoryStream.ToArray();
            }

            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
