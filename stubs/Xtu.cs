// Stand-in for Intel XTU, the device service that sets the CPU's power limits: it touches no
// hardware, keeps the limits it is given and prints each change on the console.
using System;

namespace Intel.Xtu
{
    public static class XtuService
    {
        public static int Pl1 { get; private set; }
        public static int Pl2 { get; private set; }

        public static bool Initialize()
        {
            Console.WriteLine("XTU initialised");
            return true;
        }

        public static void SetPowerLimits(int pl1, int pl2)
        {
            Pl1 = pl1;
            Pl2 = pl2;
            Console.WriteLine($"XTU PL1={pl1}W PL2={pl2}W");
        }
    }
}
