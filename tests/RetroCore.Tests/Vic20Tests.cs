/*
 * Tests the VIC-20 machine and its VIC-I chip in three ways: through the runner's command script,
 * through a factory-built machine driven directly, and through a bare chip fed register writes and
 * fetch callbacks. The first two tests load the shared program at $1000.
 */
using Emulated.HW.MOS.Video.VicI;
using Emulated.Machines;
using EmulatedMachines.Machine;

namespace RetroCore.Tests
{
    /// <summary>
    /// The VIC-20 and its VIC-I chip.
    /// </summary>
    public class Vic20Tests
    {
        // Sets 22 columns, 23 rows, screen $1E00, border red, background white, writes a character
        // and its colour, turns voice 1 on at full volume, and stops.
        static readonly byte[] Program =
        {
            0xA9, 0x96, 0x8D, 0x02, 0x90, 0xA9, 0x2E, 0x8D, 0x03, 0x90, 0xA9, 0xF0, 0x8D, 0x05, 0x90,
            0xA9, 0x0C, 0x8D, 0x00, 0x90, 0xA9, 0x26, 0x8D, 0x01, 0x90, 0xA9, 0x1A, 0x8D, 0x0F, 0x90,
            0xA9, 0x01, 0x8D, 0x00, 0x1E, 0xA9, 0x05, 0x8D, 0x00, 0x96, 0xA9, 0x8F, 0x8D, 0x0A, 0x90,
            0xA9, 0x0F, 0x8D, 0x0E, 0x90, 0x02,
        };

        [Fact]
        public void Vic20RunsAProgramThatSetsScreenColoursAndSound()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("vic.bin", Program);
            // The script loads and runs the program, then dumps $900E–$900F, the first screen cell
            // and its colour cell before quitting.
            string output = rc.Run("VIC20\nLOAD vic.bin 1000\nRun 1000\nM 900E 2\nM 1E00 1\nM 9600 1\nQ\n");

            Assert.Contains("Initialized machine VIC-20 Emulator", output);
            Assert.Contains("[900E] 0F 1A", output);
            Assert.Contains("[1E00] 01", output);
            Assert.Contains("[9600] 05", output);
        }

        [Fact]
        public void Vic20FromTheFactoryDrawsFramesAndMakesSamples()
        {
            MachineBase machine = MachineFactory.CreateMachine(RetroMachine.Vic20, MachineEnvironment.GRAPHICS, "");
            for (int i = 0; i < Program.Length; i++)
                machine.cpu.Memory.WriteMemory(0x1000 + (uint)i, Program[i]);
            int samples = 0;
            machine.OnAudioAvailable += (s, e) => samples += e.SampleCount;

            machine.Run(0x1000);
            // Replaces the final byte and the two after it with a jump to itself; with 51 bytes
            // this is JMP $1032, which keeps the CPU looping through the second run.
            machine.cpu.Memory.WriteMemory(0x1000 + (uint)Program.Length - 1, 0x4C);   // JMP $1000 + len - 1
            machine.cpu.Memory.WriteMemory(0x1000 + (uint)Program.Length, (byte)(Program.Length - 1));
            machine.cpu.Memory.WriteMemory(0x1001 + (uint)Program.Length, 0x10);
            // The two-frame cycle budget lets a frame finish and audio samples come out.
            machine.Run(0x1000, machine.cycles_pr_frame * 2, true);

            Assert.True(machine.FlagVSYNC);
            Assert.True(samples > 0);
            // Pixel 0 lies in the border, so it holds colour 2, the red the program set.
            Assert.Equal(MOS6561.Color(2), machine.GetDisplayBuffer()[0]);
        }

        [Fact]
        public void VicIDecodesItsAddressesAndColours()
        {
            var vic = new MOS6561(0x9000, 0x100);
            vic.Write(0x9002, 0x96);
            vic.Write(0x9003, 0x2F);
            vic.Write(0x9005, 0xCE);
            vic.Write(0x901F, 0x3D);    // mirror of $900F
            vic.Write(0x900E, 0x70);

            Assert.Equal(22, vic.Columns);
            Assert.Equal(23, vic.Rows);
            Assert.Equal(16, vic.CharHeight);
            // $3200 is the high nibble C of $9005 ($3000) plus bit 7 of $9002 ($200). That same
            // bit gives the colour offset $200.
            Assert.Equal(0x3200, vic.ScreenAddress);
            Assert.Equal(0x3800, vic.CharacterAddress);
            Assert.Equal(0x200, vic.ColorOffset);
            Assert.Equal(5, vic.BorderColor);
            Assert.Equal(3, vic.BackgroundColor);
            Assert.Equal(7, vic.AuxiliaryColor);

            // Character 1 of a set whose first row is $80, in colour 6, at the text origin.
            vic.Write(0x9000, 0x08);
            vic.Write(0x9001, 0x1C);
            // With 16-line characters, the first row of character 1 is at $3800 + 1 × 16 = $3810.
            vic.Fetch = a => a == 0x3200 ? (byte)1 : a == 0x3810 ? (byte)0x80 : (byte)0;
            vic.FetchColor = offset => offset == 0x200 ? (byte)6 : (byte)0;
            vic.DrawFrame();
            Assert.Equal(MOS6561.Color(6), vic.DisplayMemory[0]);
            // Bit 7 of $80 draws pixel 0 in colour 6. Bit 6 is clear, so pixel 1 stays background
            // colour 3.
            Assert.Equal(MOS6561.Color(3), vic.DisplayMemory[1]);
        }
    }
}
