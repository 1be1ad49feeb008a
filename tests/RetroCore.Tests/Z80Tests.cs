using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.HW.Zilog.CPU.Z80;
using Emulated.Machines;
using EmulatedMachines.Machine;
using EmulatedMachines.Sinclair.ZXSpectrum;
using EmulatedMachines.Sinclair.ZXSpectrum.ROMChips;
using EmulatedUtilities.Sinclair.Snapshot;

namespace RetroCore.Tests
{
    /// <summary>
    /// The Z80 instruction set, the simple Z80 machine and the ZX Spectrum.
    /// </summary>
    public class Z80Tests
    {
        // LD A,5; LD B,7; ADD A,B; LD (0300),A; LD HL,1234; PUSH HL; POP DE; HALT
        static readonly byte[] ProgramZ80 = { 0x3E, 0x05, 0x06, 0x07, 0x80, 0x32, 0x00, 0x03, 0x21, 0x34, 0x12, 0xE5, 0xD1, 0x76 };

        // At 5B00: border red, bitmap F0, attributes 4E, then loop: read port 00FE into 5C00,
        // border green while a key is down and red otherwise.
        static readonly byte[] ProgramZX = Convert.FromHexString(
            "F33E02D3FE210040110140" + "01FF1736F0EDB0210058110158" + "01FF02364EEDB0" + "AFDBFE32005C2FE61F3E0228023E04D3FE18ED");

        static CpuZ80 Cpu(params byte[] program)
        {
            var cpu = new CpuZ80(new GenericMachineMemory(0x10000));
            cpu.Load(program, 0);
            return cpu;
        }

        static CpuZ80 RunToHalt(params byte[] program)
        {
            CpuZ80 cpu = Cpu(program);
            for (int i = 0; i < 1000 && !cpu.regs.IsHalted; i++)
                cpu.Step();
            Assert.True(cpu.regs.IsHalted);
            return cpu;
        }

        [Fact]
        public void Z80MachineLoadsRunsToHaltStepsAndStopsAtABreakpoint()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("prog.bin", ProgramZ80);
            string output = rc.Run("Z80\nLOAD prog.bin 200\nD 200 D\nBP 20B\nRun 200\nStep\nStep\nRegs\n!BP 20B\nRun 200\nM 300 1\nQ\n");

            Assert.Contains("Initialized machine Generic Z80 Emulator", output);
            Assert.Contains("0x0205 32 00 03           LD (&0300),A", output);
            Assert.Contains("0x020D 76                 HALT", output);
            Assert.Contains("#[0x020B] #[0x020C] #[0x020D] Register info", output);
            Assert.Contains("DE    [0x1234]", output);
            Assert.Contains("[0300] 0C", output);
            Assert.Contains("Execution Time", output);
        }

        [Fact]
        public void DisassemblyListsTheIndexedImmediateLoadAsOneInstruction()
        {
            // LD (IY+16),5A; LD (IX+16),5A; HALT
            using var rc = new RetroCoreRunner();
            rc.WriteFile("prog.bin", new byte[] { 0xFD, 0x36, 0x10, 0x5A, 0xDD, 0x36, 0x10, 0x5A, 0x76 });
            string output = rc.Run("Z80\nLOAD prog.bin 200\nD 200 9\nQ\n");

            Assert.Contains("0x0200 FD 36 10 5A        LD (IY+16),&5A", output);
            Assert.Contains("0x0204 DD 36 10 5A        LD (IX+16),&5A", output);
            Assert.Contains("0x0208 76                 HALT", output);
        }

        [Fact]
        public void SpectrumRunsALoadedProgramThatFillsTheScreen()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("zx.bin", ProgramZX);
            string output = rc.Run("ZX\nLOAD zx.bin 5B00\nBP 5B25\nRun 5B00\nM 4000 2\nM 5800 2\nQ\n");

            Assert.Contains("Initialized machine ZX Spectrum Emulator", output);
            Assert.Contains("[4000] F0 F0", output);
            Assert.Contains("[5800] 4E 4E", output);
        }

        [Fact]
        public void SpectrumStaysHaltedWhenInterruptsAreOff()
        {
            using var rc = new RetroCoreRunner();
            // DI; LD A,2; OUT (FE),A; HALT; LD A,4; OUT (FE),A; JR $: the border stays red.
            rc.WriteFile("halt.bin", Convert.FromHexString("F33E02D3FE763E04D3FE18FE"));
            // Step 8000 (hex) runs more halted steps than one frame has T-states for.
            string output = rc.Run("ZX\nLOAD halt.bin 5B00\nRun 5B00\nStep 8000\nRegs\nQ\n");

            Assert.Contains("PC    [0x00005B05]", output);
            Assert.Contains("A     [0x02]", output);
        }

        [Fact]
        public void SpectrumStartsOnItsBlankPlaceholdersAndShowsScreenKeysAndSound()
        {
            var zx = new SpeccyMachine(MachineEnvironment.GRAPHICS);
            Assert.False(new SnapshotManager().LoadSnapshotFromArray((CpuZ80)zx.cpu, Games.manicMiner, SnapshotFormat.Z80, out string info));
            Assert.Equal("Processing V1 header failed", info);

            zx.cpu.Load(ProgramZX, 0x5B00);
            zx.cpu.AddBreakpoint(0x5B25, BreakpointType.Execution);
            zx.SDLKeyDown(new SDL2.SDL.SDL_Keysym { sym = SDL2.SDL.SDL_Keycode.SDLK_SPACE });
            Assert.Equal(0x5B25u, zx.Run(0x5B00));
            Assert.Equal(0xFE, zx.cpu.Memory.ReadMemory(0x5C00));

            uint[] screen = zx.GetDisplayBuffer();
            Assert.Equal(296 * 232, screen.Length);
            Assert.Equal(0xFF0000CDu, screen[0]);                   // red border
            Assert.Equal(0xFF00FFFFu, screen[20 * 296 + 20]);        // bright yellow ink
            Assert.Equal(0xFFFF0000u, screen[20 * 296 + 24]);        // bright blue paper

            // LD A,18; OUT (FE),A; JR $: the speaker bit (4) goes high, MIC (3) too, and the beeper's samples follow it.
            float loudest = 0;
            zx.OnAudioAvailable += (s, e) => loudest = Math.Max(loudest, e.Samples.Max());
            zx.cpu.Load(Convert.FromHexString("3E18D3FE18FE"), 0x6000);
            zx.Run(0x6000, 20000);
            Assert.True(loudest > 0.2f);
        }

        [Fact]
        public void EmuMenuSpectrum48IsBuiltWithItsFrameLength()
        {
            MachineBase m = MachineFactory.CreateMachine(RetroMachine.Spectrum48, MachineEnvironment.GRAPHICS, "");

            Assert.IsType<SpeccyMachine>(m);
            Assert.Equal(69888, m.cycles_pr_frame);
            m.ResetRun(m.cycles_pr_frame, -1);
            Assert.False(m.cpu.CpuRegisters.Crashed);
        }

        [Theory]
        [InlineData("3E7FC601", 0x80, 0x94)]          // ADD: sign, half carry, overflow
        [InlineData("3E80D601", 0x7F, 0x3E)]          // SUB: half borrow, overflow, N, bits 3/5
        [InlineData("373EFFCE00", 0x00, 0x51)]        // ADC with carry in: zero, half carry, carry
        [InlineData("373E00DE00", 0xFF, 0xBB)]        // SBC with carry in: borrow
        [InlineData("373E7F3C", 0x80, 0x95)]          // INC keeps carry, overflow at 7F
        [InlineData("3E01B73D", 0x00, 0x42)]          // DEC to zero
        [InlineData("3E15C62727", 0x42, 0x14)]        // DAA after ADD
        [InlineData("3E42D61527", 0x27, 0x26)]        // DAA after SUB
        [InlineData("3E10FE20", 0x10, 0xA3)]          // CP takes bits 3/5 from the operand
        public void EightBitArithmeticSetsTheFlags(string hex, byte a, byte f)
        {
            CpuZ80 cpu = RunToHalt(Convert.FromHexString(hex + "76"));
            Assert.Equal(a, cpu.regs.A);
            Assert.Equal(f, (byte)cpu.regs.F);
        }

        [Theory]
        [InlineData("A7210080110100ED52", 0x7FFF, 0x3E)]   // SBC HL,DE: overflow, half borrow
        [InlineData("3721FF7F010000ED4A", 0x8000, 0x94)]   // ADC HL,BC with carry: sign, overflow
        [InlineData("21FF0F11010019", 0x1000, 0xD4)]       // ADD HL,DE keeps S, Z, P/V
        public void SixteenBitArithmeticSetsTheFlags(string hex, int hl, byte f)
        {
            CpuZ80 cpu = RunToHalt(Convert.FromHexString(hex + "76"));
            Assert.Equal(hl, cpu.regs.HL);
            Assert.Equal(f, (byte)cpu.regs.F);
        }

        [Fact]
        public void BlockInstructionsRepeatOneStepAtATime()
        {
            // LD HL,0100; LD DE,0200; LD BC,0004; LDIR; LD HL,0100; LD BC,0010; LD A,33; CPIR; HALT
            CpuZ80 cpu = Cpu(Convert.FromHexString("210001110002010400EDB0210001011000" + "3E33EDB176"));
            cpu.Load(new byte[] { 0x11, 0x22, 0x33, 0x44 }, 0x100);
            for (int i = 0; i < 3; i++) cpu.Step();
            cpu.Step();
            Assert.Equal(0x09, (int)cpu.regs.PC);                   // LDIR moved one byte and repeats
            Assert.Equal(3, cpu.regs.BC);
            for (int i = 0; i < 3; i++) cpu.Step();
            Assert.Equal(0x0B, (int)cpu.regs.PC);
            Assert.Equal(0x44, cpu.Memory.ReadMemory(0x203));
            Assert.Equal(0, (byte)cpu.regs.F & 0x04);               // P/V clear once BC is 0
            for (int i = 0; i < 20 && !cpu.regs.IsHalted; i++) cpu.Step();
            Assert.Equal(0x103, cpu.regs.HL);                       // CPIR stops past the match
            Assert.Equal(0x0D, cpu.regs.BC);
            Assert.Equal(0x46, (byte)cpu.regs.F & 0x46);            // Z, P/V (BC not 0), N
        }

        [Fact]
        public void PrefixedFormsUseIndexRegistersAndBitOperations()
        {
            CpuZ80 cpu = RunToHalt(Convert.FromHexString(
                "DD210003" + "DD36025A" + "DD7E02" +      // LD IX,0300; LD (IX+2),5A; LD A,(IX+2)
                "FD210103" + "FDCB01FE" +                 // LD IY,0301; SET 7,(IY+1)
                "DDCB0206" + "DD2612" +                   // RLC (IX+2); LD IXH,12
                "0681CB00" + "CB7F76"));                  // LD B,81; RLC B; BIT 7,A; HALT
            Assert.Equal(0x5A, cpu.regs.A);
            Assert.Equal(0xB5, cpu.Memory.ReadMemory(0x302));       // 5A | 80 = DA, RLC -> B5
            Assert.Equal(0x1200, cpu.regs.IX);
            Assert.Equal(0x03, cpu.regs.B);
            Assert.Equal(0x55, (byte)cpu.regs.F & 0xD5);            // BIT 7 of 5A: Z, H, P/V; carry from RLC B
        }

        [Fact]
        public void Mode2InterruptTakesTheVectorFromTheTableAtI()
        {
            // LD A,80; LD I,A; IM 2; EI; HALT; handler at 0040: HALT
            CpuZ80 cpu = RunToHalt(Convert.FromHexString("3E80ED47ED5EFB76"));
            cpu.Memory.WriteMemory(0x80FE, 0x40);
            cpu.Memory.WriteMemory(0x40, 0x76);
            cpu.regs.InterruptData = new List<byte> { 0xFE };
            cpu.SetIrqFlag(IrqType.IRQ);

            Assert.Equal(0x40u, cpu.regs.PC);
            Assert.False(cpu.regs.IFF1);
            Assert.Equal(0x08, cpu.Memory.ReadMemoryW(cpu.regs.SP));   // the return address is past the HALT
        }

        [Fact]
        public void SnapshotManagerLoadsZ80AndSnaFiles()
        {
            string dir = Directory.CreateTempSubdirectory("z80snap").FullName;
            var cpu = new CpuZ80(new GenericMachineMemory(0x10000));
            var sm = new SnapshotManager();

            // Version 1, compressed: A=12, PC=8000, SP=FF00, IM 1; data: 5 x AA, 01, end marker.
            byte[] v1 = new byte[30];
            v1[0] = 0x12; v1[7] = 0x80; v1[9] = 0xFF; v1[12] = 0x20; v1[29] = 1;
            File.WriteAllBytes(Path.Combine(dir, "v1.z80"), v1.Concat(Convert.FromHexString("EDED05AA0100EDED00")).ToArray());
            Assert.True(sm.LoadSnapshotFromFile(cpu, Path.Combine(dir, "v1.z80"), out string info), info);
            Assert.Equal(0x8000u, cpu.regs.PC);
            Assert.Equal(0xFF00, cpu.regs.SP);
            Assert.Equal(InterruptMode.Mode1, cpu.regs.InterruptMode);
            Assert.Equal(0xAA, cpu.Memory.ReadMemory(0x4004));
            Assert.Equal(0x01, cpu.Memory.ReadMemory(0x4005));

            // Version 2: PC in the extra header; page 4 (8000) as a run of 3 x 77, page 8 (4000) raw.
            byte[] v2 = new byte[55];
            v2[30] = 23; v2[33] = 0x90;
            File.WriteAllBytes(Path.Combine(dir, "v2.z80"), v2.Concat(Convert.FromHexString("040004EDED0377" + "0200081122")).ToArray());
            Assert.True(sm.LoadSnapshotFromFile(cpu, Path.Combine(dir, "v2.z80"), out info), info);
            Assert.Equal(0x9000u, cpu.regs.PC);
            Assert.Equal(0x77, cpu.Memory.ReadMemory(0x8002));
            Assert.Equal(0x22, cpu.Memory.ReadMemory(0x4001));

            // SNA: A=56, SP=8000, IM 2, PC popped from the stack.
            byte[] sna = new byte[27 + 0xC000];
            sna[22] = 0x56; sna[24] = 0x80; sna[25] = 2;
            sna[27 + 0x4000] = 0x34; sna[27 + 0x4001] = 0x12;
            File.WriteAllBytes(Path.Combine(dir, "game.sna"), sna);
            Assert.True(sm.LoadSnapshotFromFile(cpu, Path.Combine(dir, "game.sna"), out info), info);
            Assert.Equal(0x1234u, cpu.regs.PC);
            Assert.Equal(0x8002, cpu.regs.SP);
            Assert.Equal(0x56, cpu.regs.A);
            Assert.Equal(InterruptMode.Mode2, cpu.regs.InterruptMode);
            Directory.Delete(dir, true);
        }
    }
}
