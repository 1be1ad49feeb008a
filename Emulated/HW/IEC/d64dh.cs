namespace Emulated.HW.IEC
{
    /// <summary>
    /// Groups a track byte, a sector byte and an entry byte in one value type.
    /// </summary>
    internal struct d64dh
    {
        private byte track;
        private byte sector;
        private byte entry;
    };
}
