/*
 * Hardware components as combinable bit flags, e.g. Processor | HardDrive gives 0xA.
 */
using System;
using System.Security.Cryptography;
using Cylarel.Licensing;

namespace Cylarel.Licensing.Validation
{
    [Flags]
    public enum HardwareToleranceLevel
    {
        Processor = 0x2,
        Motherboard = 0x1,
        NetworkCard = 0x4,
        HardDrive = 0x8        
    }
}
