namespace Emulated.HW.MOS.VIC_II
{
    /// <summary>
    /// The 40 character/colour entries fetched on a badline and the index into them.
    /// </summary>
    public class VideoMatrix
    {
        public ushort[] line = new ushort[64];
        public byte vmli;
        public byte next_vmli;

        internal void Reset()
        {
            System.Array.Clear(line);
            vmli = next_vmli = 0;
        }
    }
}
