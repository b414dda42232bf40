// Stand-in for the support program (Generico-Suporte-Quick.exe) that the launcher embeds,
// unpacks and starts. The real support program is an outside product that can't be had here:
// this one prints the arguments it was started with and runs until its standard input gives a
// line or ends, as a support session runs until the user ends it.
using System;

internal static class Program
{
    static int Main(string[] args)
    {
        Console.WriteLine("Generico-Suporte-Quick started: " + string.Join(" ", args));
        Console.In.ReadLine();
        return 0;
    }
}
