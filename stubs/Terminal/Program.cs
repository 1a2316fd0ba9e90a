/*
 * Starts the terminal stand-in: Terminal.exe <port> [terminal id] [app version].
 */
using System;
using System.Threading;

namespace Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            var terminal = new Terminal(int.Parse(args[0]), args.Length > 1 ? args[1] : "TERM0001", args.Length > 2 ? args[2] : "1.0");
            Console.WriteLine($"Terminal stand-in listening on 127.0.0.1:{terminal.Port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
