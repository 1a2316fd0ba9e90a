/*
 * The library's example: Example.exe <host> <port> <master key in hex>. Opens a link to the
 * terminal, echoes it, initialises it, sends one sale and prints each result with its dialogue.
 */
using System;
using System.Linq;
using com.bratanix;

namespace Example
{
    static class Program
    {
        static void Main(string[] args)
        {
            var key = Enumerable.Range(0, args[2].Length / 2).Select(i => Convert.ToByte(args[2].Substring(i * 2, 2), 16)).ToArray();
            using (var eftpos = new EFTPOS())
            {
                eftpos.Open(args[0], ushort.Parse(args[1]), key);
                Print("Echo", eftpos.Echo("HELLO", out var dialog), dialog);
                Print("InitEFT", eftpos.InitEFT("123456789", out dialog), dialog);
                Print("SendAmountEUR", eftpos.SendAmountEUR(12.50f, out dialog, null, receipt: "1"), dialog);
            }
        }

        static void Print(string call, int result, Dialog dialog)
        {
            Console.WriteLine($"{call}: {result}");
            for (var i = 0; i < dialog.Count; i++)
                Console.WriteLine($"  {dialog[i]}");
        }
    }
}
