/*
 * Holds a helper that writes a whole byte array to a stream in one call.
 */
using System.IO;

namespace Ixrodor
{
    public static class Utility
    {
        /// <summary>
        /// すべてのバイトをストリームに書き込む
        /// </summary>
        public static void WriteBytes(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
