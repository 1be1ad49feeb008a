using System.Diagnostics;
using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;
using Emulated.HW.MOS.VIC_II;
using Emulated.Machines;
using EmulatedMachines.Commodore.C128;
using EmulatedMachines.Machine;

namespace RetroCore.Tests
{
    /// <summary>
    /// Commodore 128: the jobs (a program that switches banks through the MMU and draws,
    /// in the debugger and on the window's path, with a key; the EMU menu) and the MMU's
    /// configuration register and bank mapping.
    /// </summary>
    public class C128Tests
    {
        // $0C00: SEI; $D506=$05 (4K shared at the bottom); PCR A=$3E (bank 0, RAM but I/O), PCR B=$7E
        // (bank 1); $AA to $4000 in bank 0 and $BB in bank 1 (through $FF01/$FF02); both read back to
        // $0FF0/$0FF1; $D018=$18, $D011=$1B; character 1 at $2008 solid; 1000 screen codes 1 in
        // green; border red, background blue; CIA1 column 1 read to $0FF2; JAM.
        static readonly byte[] Program = Convert.FromHexString(
            "78a9058d06d5a93e8d01d5a97e8d02d58d01ffa9aa8d00408d02ffa9bb8d00408d01ffad00408df00f8d02ff" +
            "ad00408df10f8d01ffa9188d18d0a91b8d11d0a207a9ff9d0820ca10faa200a9019d00049d00059d00069de8" +
            "06a9059d00d89d00d99d00da9de8dae8d0e1a9028d20d0a9068d21d0a9ff8d02dca9fd8d00dcad01dc8df20f02");

        static C128Memory Memory(byte config)
        {
            var memory = new C128Memory(128 * 1024);
            memory.LoadRom(MemoryType.C128Lo, new byte[0x4000]);
            memory.LoadRom(MemoryType.C128Hi, new byte[0x4000]);
            memory.LoadRom(MemoryType.Kernal, new byte[0x4000]);
            memory.LoadRom(MemoryType.CharacterRom, new byte[0x2000]);
            memory.WriteMemory(0xFF00, config);
            return memory;
        }

        [Fact]
        public void ProgramSwitchesBanksAndWritesScreenColourAndBorder()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("prog.bin", Program);
            string output = rc.Run("C128\nLOAD prog.bin C00\nRun C00\nM 0x0FF0 3\nM 0xFF00 1\nM 0xD020 2\nM 0x0400 2\nM 0xD800 1\nQ\n");

            Assert.Contains("Initialized machine C128 Emulator", output);
            Assert.Contains("[0FF0] AA BB FF ", output);
            Assert.Contains("[FF00] 3E ", output);
            Assert.Contains("[D020] F2 F6 ", output);
            Assert.Contains("[0400] 01 01 ", output);
            Assert.Contains("[D800] F5 ", output);
        }

        [Fact]
        public void WindowRunFromResetShowsTheScreenAndAKeyReachesTheScan()
        {
            // As the window runs it: built by the factory, started by ResetRun from the reset vector
            // ($0000 with the blank KERNAL: the port bytes, then JMP $0C00 at $0003). The program
            // loops on the scan and turns the border yellow while a key is down.
            byte[] program = (byte[])Program.Clone();
            Array.Resize(ref program, program.Length + 11);
            Convert.FromHexString("c9fff0f6a9078d20d04c7e0c").CopyTo(program, program.Length - 12);
            var machine = (C128Machine)MachineFactory.CreateMachine(RetroMachine.Commodore128, MachineEnvironment.GRAPHICS, "");
            machine.cpu.ClockSpeed = 0;
            machine.cpu.Load(program, 0x0C00);
            machine.cpu.Load(new byte[] { 0x03, 0x4C, 0x00, 0x0C }, 0x0002);
            machine.ResetRun(machine.cycles_pr_frame, -1);
            machine.Run(machine.cpu.CpuRegisters.PC, 3 * machine.cycles_pr_frame);
            uint[] pixels = machine.GetDisplayBuffer();
            int w = machine.ScreenWidth;

            Assert.Equal(MOS6569._m6569_colors[2] | 0xFF000000, pixels[5 * w + 5]);
            Assert.Equal(MOS6569._m6569_colors[5] | 0xFF000000, pixels[100 * w + 100]);

            machine.SDLKeyDown(new SDL2.SDL.SDL_Keysym { sym = SDL2.SDL.SDL_Keycode.SDLK_a });
            machine.Run(machine.cpu.CpuRegisters.PC, 2 * machine.cycles_pr_frame);
            Assert.Equal(0xFB, machine.mem.ReadMemory(0x0FF2));
            Assert.Equal(MOS6569._m6569_colors[7] | 0xFF000000, machine.GetDisplayBuffer()[5 * w + 5]);
        }

        [Fact]
        public void EmuMenuOpensTheC128Window()
        {
            using var rc = new RetroCoreRunner();
            // While the window's loop runs the machine, the prompt does not come back.
            var (text, running) = rc.RunWindow("EMU\n2\n", null, 5000);
            Assert.Contains(" 2  Commodore128", text);
            Assert.True(running);
            Assert.DoesNotContain("#[-]", text.Substring(text.IndexOf("UNKNOWN")));
        }

        [Theory]
        [InlineData(0x00, "Basic128", "Basic128High", "Kernal128", "VIC-II")]
        [InlineData(0x3E, "RAM0", "RAM0", "RAM0", "VIC-II")]
        [InlineData(0x7F, "RAM1", "RAM1", "RAM1", "RAM1")]
        [InlineData(0x0E, "RAM0", "RAM0", "Kernal128", "VIC-II")]
        [InlineData(0x01, "Basic128", "Basic128High", "Kernal128", "Character128")]   // I/O off: the character ROM
        [InlineData(0x14, "Basic128", "(null)", "(null)", "VIC-II")]    // function ROMs: none fitted
        [InlineData(0xFF, "RAM1", "RAM1", "RAM1", "RAM1")]              // bit 7 needs 256K: bank 1
        public void ConfigurationRegisterMapsRomRamAndIo(byte config, string at4000, string at8000, string atC000, string atD000)
        {
            C128Memory memory = Memory(config);

            Assert.Equal(new[] { at4000, at8000, atC000, atD000 },
                new[] { memory.GetMemoryName(0x4000), memory.GetMemoryName(0x8000), memory.GetMemoryName(0xC000), memory.GetMemoryName(0xD000) });
        }

        [Fact]
        public void PreconfigurationsLoadThroughFF01ToFF04AndResetClearsThem()
        {
            var machine = new C128Machine(MachineEnvironment.Console);
            C128Memory memory = machine.mem;
            memory.WriteMemory(0xD503, 0x7F);
            memory.WriteMemory(0xFF03, 0x00);

            Assert.Equal(0x7F, memory.ReadMemory(0xFF00));
            Assert.Equal(0x7F, memory.ReadMemory(0xD500));
            Assert.Equal(0x20, memory.ReadMemory(0xD50B));     // version: two 64K banks
            memory.WriteMemory(0x4000, 0x11);
            memory.WriteMemory(0xFF00, 0x3E);
            memory.WriteMemory(0x4000, 0x22);
            memory.WriteMemory(0xFF01, 0x00);                  // preconfiguration A is 0: ROMs
            Assert.Equal("Basic128", memory.GetMemoryName(0x4000));
            memory.WriteMemory(0xFF00, 0x7E);
            Assert.Equal(0x11, memory.ReadMemory(0x4000));

            machine.Reset();
            Assert.Equal(0x00, memory.ReadMemory(0xFF00));
            Assert.Equal(0x00, memory.ReadMemory(0xD503));
            Assert.Equal("Kernal128", memory.GetMemoryName(0xFFFC));
        }

        [Theory]
        [InlineData(0x04, 0x03FF, 0x0400)]    // 1K at the bottom
        [InlineData(0x0B, 0xC000, 0xBFFF)]    // 16K at the top
        public void SharedRamReadsBankZeroUpToItsExactBound(byte ramConfig, ushort shared, ushort notShared)
        {
            C128Memory memory = Memory(0x7F);
            memory.WriteMemory(0xD506, ramConfig);

            Assert.Equal("RAM0", memory.GetMemoryName(shared));
            Assert.Equal("RAM1", memory.GetMemoryName(notShared));
        }

        [Theory]
        [InlineData(0x00, 0xC400, 0x14)]    // VIC bank 3: screen $C400, characters $D000
        [InlineData(0x03, 0x0400, 0x16)]    // VIC bank 0: screen $0400, characters $1800 (upper half)
        public void VicSeesTheCharacterRom(byte dd00, ushort screen, byte d018)
        {
            var memory = new C128Memory(128 * 1024);
            memory.LoadRom(MemoryType.Kernal, new byte[0x4000]);
            memory.LoadRom(MemoryType.CharacterRom, Enumerable.Repeat((byte)0xFF, 0x2000).ToArray());
            memory.WriteMemory(0xFF00, 0x3E);
            memory.WriteMemory(0xDD02, 0x03);
            memory.WriteMemory(0xDD00, dd00);
            for (ushort a = screen; a < screen + 0x400; a++)
                memory.WriteMemory(a, 0x00);
            memory.WriteMemory(0xD018, d018);
            memory.WriteMemory(0xD011, 0x1B);
            memory.WriteMemory(0xD021, 0x00);
            for (ushort a = 0xD800; a < 0xDC00; a++)
                memory.WriteMemory(a, 0x01);
            var ii = new InterruptInfo();
            for (int i = 0; i < 2 * 63 * 312; i++)
            {
                ii.Clear();
                memory.Clock(ii);
            }

            Assert.Equal(MOS6569._m6569_colors[1] | 0xFF000000, memory.VicII.DisplayMemory[100 * memory.VicII.DisplayWidth() + 100]);
        }
    }
}
