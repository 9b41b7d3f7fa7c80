using System;

namespace LoopbackCapture
{
    internal static class Program
    {
        private const string Usage = "usage: LoopbackCapture <port> [dump.csv]";

        private static int Main(string[] args)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
    }
}
