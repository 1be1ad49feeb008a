using EmulatedMachines.Machine;

namespace EmulatedMachines.DragonData.Dragon32
{
    /// <summary>
    /// Dragon 64: the Dragon 32 with 64 KB RAM. The SAM map type switches $8000-$FEFF to RAM, and
    /// PIA1 PB2 picks the BASIC ROM (set: the 32 mode ROM, clear: the 64 mode ROM).
    /// </summary>
    public class Dragon64Machine : Dragon32Machine
    {
        public Dragon64Machine(MachineEnvironment env, string configID = "") : base(env, configID, true)
        {
            WindowTitle = "Dragon 64";
        }

        protected override void PortBWritten(byte value)
        {
            // A PB2 set as input is pulled high.
            mem.rom64Selected = (value & 0x04) == 0 && (mem.pia1.portB.registerDDR & 0x04) != 0;
        }
    }
}
