namespace Emulated.HW.IEC
{
    /// <summary>
    /// Holds a uint fat and declares a nested type dxx that pairs a track and a sector.
    /// </summary>
    internal struct dir_t
    {
        private uint fat;

        private struct dxx
        {
            private byte track;
            private byte sector;
        };
    }
}
