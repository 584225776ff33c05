/*
 * Stand-in for the Windows dump checker dumpchk.exe, which can't be had here. It does not read a
 * kernel crash dump: it takes the dump file's path as its one argument and prints that file's text
 * as its report, so a dump for a try or a test is a text file holding a checker report.
 */
using System;
using System.IO;

namespace DumpChk
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.Write(File.ReadAllText(args[0]));
        }
    }
}
