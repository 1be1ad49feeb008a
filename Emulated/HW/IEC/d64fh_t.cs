namespace Emulated.HW.IEC
{
    /// <summary>
    /// Nests a d64dh alongside part, track and sector bytes and a ushort blocks count.
    /// </summary>
    internal struct d64fh_t
    {
        private d64dh dh;
        private byte part;
        private byte track;
        private byte sector;
        private ushort blocks;
    };
}
