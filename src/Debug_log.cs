using System;
using System.IO;

namespace AldeZo
{
    /// <summary>
    /// Writes one time-stamped line to a run's log. A run that has no log yet writes nothing.
    /// </summary>
    public static class Debug_log
    {
        public static void Log(string text, StreamWriter writer)
        {
            if (writer == null) return;
            lock (writer)
            {
                writer.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + "  " + text);
            }
        }
    }
}
