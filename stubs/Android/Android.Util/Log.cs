// Stand-in for Android.Util.Log (Mono.Android): the phone's log (logcat), written to standard output.
using System;

namespace Android.Util
{
    public static class Log
    {
        static readonly object _lock = new object();

        /// <summary>
        /// Writes one line "tag: message".
        /// </summary>
        public static int Info(string tag, string msg)
        {
            var line = $"{tag}: {msg}";
            lock (_lock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
            return line.Length;
        }
    }
}
