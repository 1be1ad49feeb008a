/*
 * Byte order choices, with Little and Big as short aliases.
 */
using System;

namespace Emulated.HW.Common.Memory
{
    public enum Endian
    {
        LittleEndian,
        BigEndian,
        Little = LittleEndian, Big = BigEndian
    }
}
