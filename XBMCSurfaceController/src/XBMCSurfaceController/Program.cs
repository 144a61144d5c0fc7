/*
 * Creates the controller, then blocks the main thread forever. GC.KeepAlive keeps the controller
 * reachable while the thread sleeps.
 */
using System;
using System.Threading;

namespace GarnoNia
{
    internal static class Program
    {
        private static void Main()
        {
            var tController = new cXBMCSurfaceController();
            Thread.Sleep(Timeout.Infinite);
            GC.KeepAlive(tController);
        }
    }
}
