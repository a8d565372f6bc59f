// Stand-in for the ticket machine's I2C bus driver (the Hardware library of the TM1/TM2 CPU boards).
// There is no such bus on this machine: Init opens the bus of the given board and each write prints
// what the device would be asked to do.
using System;

namespace Hardware
{
    public enum CpuBoardKind
    {
        CpuBordV1,
        CpuBordV2
    }

    public static class I2C
    {
        public enum I2CPort
        {
            I2CPORT_1 = 1,
            I2CPORT_3 = 3
        }

        private static CpuBoardKind? _board;

        public static void Init(CpuBoardKind board)
        {
            _board = board;
            Console.WriteLine("I2C init " + board);
        }

        public static void I2CWriteToRegAsMasterPI(I2CPort port, byte address, byte register, byte value)
        {
            if (_board == null) throw new InvalidOperationException("I2C bus not initialised");
            Console.WriteLine("I2C write port " + (int)port + ": " + address + ", " + register + ", " + value);
        }
    }
}
