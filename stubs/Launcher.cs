// Stand-in for the Brinebex launcher (brinebex.dll), which is the maker's and can't be had here.
// It prints its arguments and returns their count, so the exit code shows it ran through the bootstrapper.
using System;

class Launcher
{
    static int Main(string[] args)
    {
        Console.WriteLine("launcher started: " + string.Join(" ", args));
        return args.Length;
    }
}
