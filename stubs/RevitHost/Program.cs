// Stand-in for the BIM host program, not the real thing: reads command lines from standard input.
using System;

namespace RevitHost;

public static class Program
{
    // RevitHost.exe <.addin manifest> <model file> [shared parameter file]; stops at `quit` or the end of input.
    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: RevitHost.exe <.addin manifest> <model file> [shared parameter file]");
            return 2;
        }
        Host host;
        try { host = new Host(args[0], args[1], args.Length > 2 ? args[2] : null); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Host start failed: " + ex.Message);
            return 1;
        }
        using (host)
        {
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                host.Execute(line);
        }
        // Threads the add-ins started must not keep the process alive.
        Environment.Exit(0);
        return 0;
    }
}
