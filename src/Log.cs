/*
 * Writes each line to standard output with a local HH:mm:ss stamp, one caller at a time under a
 * lock, flushing it and swallowing console errors.
 */
using System;

namespace TorvaVex
{
    internal static class Log
    {
        private static readonly object Gate = new object();

        public static void Write(string text)
        {
            lock (Gate)
            {
                try
                {
                    Console.Out.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " connector: " + text);
                    Console.Out.Flush();
                }
                catch (Exception) { }
            }
        }
    }
}
