namespace Emulated.HW.MOS.VIC_II
{
    /// <summary>
    /// The state of a MOS6569, one object per unit.
    /// </summary>
    public class VicStateStructure
    {
        public VideoMatrix vm = new VideoMatrix();
        public RasterUnit rs = new RasterUnit();
        public SpriteUnit su = new SpriteUnit();
        public GraphicsUnit gu = new GraphicsUnit();
        public BorderUnit bu = new BorderUnit();
        public MemoryUnit mu = new MemoryUnit();
        public CrtState crt = new CrtState();
    }
}
