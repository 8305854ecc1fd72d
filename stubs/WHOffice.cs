// Stand-in for the game that the launcher starts: prints each argument it received and its
// working folder, then exits.
using System;
using System.IO;

internal static class WHOffice
{
    private static void Main(string[] args)
    {
        foreach (string a in args) Console.WriteLine("arg: " + a);
        Console.WriteLine("cwd: " + Directory.GetCurrentDirectory());
    }
}
