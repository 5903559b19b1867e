// Stand-in for MyHarmony.exe, the app that the launcher starts (a host program, not rebuilt here).
// It records the arguments it was given in MyHarmony.log in its working folder and on its output,
// ends the launcher whose process id comes first, and then stays running until it is ended, as the
// app does.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

static class Program
{
    static void Main(string[] args)
    {
        string line = string.Join(" ", args);
        Console.WriteLine(line);
        File.AppendAllText("MyHarmony.log", line + Environment.NewLine);
        try
        {
            Process.GetProcessById(int.Parse(line.Split(';')[0])).Kill();
        }
        catch { }
        Thread.Sleep(Timeout.Infinite);
    }
}
