/*
 * Appends each message plus CRLF to log.txt in the current directory, serialising writers with a
 * lock and dropping any write failure.
 */
using System;

namespace CalmeZa.Launcher
{
    public static class Logger
    {
        static object locker = new object();
        public static void Log(string message)
        {
            try
            {
                lock (locker)
                    System.IO.File.AppendAllText("log.txt",  message + "\r\n");
            }
            catch (Exception ex)
            {

            }
        }
    }
}
