using System;
using System.Threading;

namespace DeviceStandIn
{
    public static class Program
    {
        /// <summary>
        /// DeviceStandIn.exe text|binary PORT: answers on PORT until it is stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            StandIn standIn = args[0] == "binary" ? new BinaryStandIn() : (StandIn)new TextStandIn();
            standIn.Start(args[1]);
            Console.WriteLine("The {0} device stand-in answers on {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
