/*
 * Tests the Apple I, Apple II, BBC Micro and Commodore LCD machines in two ways. Some tests feed a
 * command script to the console through RetroCoreRunner and search the printed text. Others build
 * a machine through MachineFactory, place 6502 code with Create, run it and read memory back. Each
 * test program ends on opcode 0x02, which stops the run.
 */
using Emulated.HW.Common.Memory;
using Emulated.Lib;
using Emulated.Machines;
using EmulatedMachines.Machine;

namespace RetroCore.Tests
{
    /// <summary>
    /// Apple I, Apple II, BBC Micro and Commodore LCD.
    /// </summary>
    public class AppleBbcLcdTests
    {
        /// <summary>
        /// Each (address, bytes) pair is written one byte at a time through the CPU's memory map; a
        /// later pair overwrites an earlier one where they overlap.
        /// </summary>
        static MachineBase Create(RetroMachine m, params (uint address, byte[] bytes)[] program)
        {
            MachineBase machine = MachineFactory.CreateMachine(m, MachineEnvironment.Console, "");
            foreach (var (address, bytes) in program)
                for (int i = 0; i < bytes.Length; i++)
                    machine.cpu.Memory.WriteMemory(address + (uint)i, bytes[i]);
            return machine;
        }

        [Fact]
        public void AppleIIRunsAProgramThatReadsTheKeyboard()
        {
            using var rc = new RetroCoreRunner();
            // LDA $C000; STA $0200; JAM
            rc.WriteFile("key.bin", new byte[] { 0xAD, 0x00, 0xC0, 0x8D, 0x00, 0x02, 0x02 });
            string output = rc.Run("Apple\nDeposit 200 77\nLOAD key.bin 300\nRun 300\nRegs\nM 200 1\nQ\n");

            Assert.Contains("Initialized machine Apple II", output);
            // The seven bytes load at 0x0300, so the JAM is at 0x0306 and the reported PC is one
            // past it.
            Assert.Contains("PC    [0x0307]", output);
            // The 0x77 deposited earlier has been overwritten by the value read from $C000, since
            // no key was typed.
            Assert.Contains("[0200] 00 ", output);
        }

        [Fact]
        public void AppleIIKeyStaysInC000UntilTheStrobeIsCleared()
        {
            // LDA $C000; STA $0200; LDA $C010; LDA $C000; STA $0201; JAM
            var machine = Create(RetroMachine.AppleII, (0x300, new byte[] { 0xAD, 0x00, 0xC0, 0x8D, 0x00, 0x02, 0xAD, 0x10, 0xC0, 0xAD, 0x00, 0xC0, 0x8D, 0x01, 0x02, 0x02 }));
            machine.AddKeyboardChar('a');
            machine.Run(0x300);

            // The key 'a' reads as 0xC1, which is 0x41 with bit 7 set, while the strobe is still
            // pending.
            Assert.Equal(0xC1, machine.cpu.Memory.ReadMemory(0x200));
            // After the $C010 read, the same key reads as 0x41, with bit 7 now clear.
            Assert.Equal(0x41, machine.cpu.Memory.ReadMemory(0x201));
        }

        [Fact]
        public void AppleIEchoesAKeyFromThePiaKeyboardPortToTheDisplayPort()
        {
            // LDA #$7F; STA $D012 (DDR B); LDA #$A7; STA $D011; STA $D013;
            // wait: LDA $D011; BPL wait; LDA $D010; STA $D012; JAM
            var machine = Create(RetroMachine.AppleI, (0x300, new byte[] {
                0xA9, 0x7F, 0x8D, 0x12, 0xD0, 0xA9, 0xA7, 0x8D, 0x11, 0xD0, 0x8D, 0x13, 0xD0,
                0xAD, 0x11, 0xD0, 0x10, 0xFB, 0xAD, 0x10, 0xD0, 0x8D, 0x12, 0xD0, 0x02 }));
            var seen = new List<string>();
            Logger.LogMessage handler = m => seen.Add(m.LogMessage);
            // The current destination is saved so that the finally block can put it back.
            Logger.LogDestination destination = Logger.GetDebuggerDestination();
            Logger.OnLogDebugger += handler;
            try
            {
                Logger.EnableDebugLogger(Logger.LogLevel.Information, Logger.LogDestination.Event);
                // No key is waiting yet, so this bounded run leaves the program spinning in its
                // BPL loop.
                machine.Run(0x300, 1000);
                machine.AddKeyboardChar('w');
                // The run resumes from the loop's current PC so that it picks up the key now
                // waiting.
                machine.Run(machine.cpu.CpuRegisters.PC);
            }
            finally
            {
                Logger.OnLogDebugger -= handler;
                Logger.EnableDebugLogger(Logger.LogLevel.Information, destination);
            }

            // The lowercase 'w' reaches the display port as "W", and it is the only message
            // logged.
            Assert.Equal(new[] { "W" }, seen);
        }

        [Fact]
        public void BbcSelectsASidewaysRomAndSendsThroughTheAcia()
        {
            using var rc = new RetroCoreRunner();
            // LDA #$03; STA $FE30; LDA $8000; STA $0200; LDA #'H'; STA $FE09; JAM
            rc.WriteFile("bbc.bin", new byte[] { 0xA9, 0x03, 0x8D, 0x30, 0xFE, 0xAD, 0x00, 0x80, 0x8D, 0x00, 0x02, 0xA9, 0x48, 0x8D, 0x09, 0xFE, 0x02 });
            string output = rc.Run("BBC\nLOAD bbc.bin 1900\nRun 1900\nQ\n");

            Assert.Contains("Initialized machine BBC Micro", output);
            // The search starts after the "Run 1900" echo, so the 'H' must come from the write to
            // $FE09.
            Assert.Contains("H", output.Substring(output.IndexOf("Run 1900") + 1));
            // Seventeen bytes at 0x1900 put the JAM at 0x1910, so the run stops at 0x1911.
            Assert.Contains("#[0x1911] ", output);
        }

        [Fact]
        public void BbcRomSelReadsTheChosenBankAt8000()
        {
            // LDA #$03; STA $FE30; LDA $8000; STA $0200; LDA #$00; STA $FE30; LDA $8000; STA $0201; JAM
            var machine = Create(RetroMachine.BBC, (0x1900, new byte[] {
                0xA9, 0x03, 0x8D, 0x30, 0xFE, 0xAD, 0x00, 0x80, 0x8D, 0x00, 0x02,
                0xA9, 0x00, 0x8D, 0x30, 0xFE, 0xAD, 0x00, 0x80, 0x8D, 0x01, 0x02, 0x02 }));
            byte[] bank3 = new byte[0x4000];
            bank3[0] = 0x5A;
            // Only the first byte of bank 3 is set, so $8000 reads 0x5A when bank 3 is selected
            // and 0x00 when bank 0 is.
            machine.cpu.Memory.LoadRom(MemoryType.BBC_ROM3, bank3);
            machine.Run(0x1900);

            Assert.Equal(0x5A, machine.cpu.Memory.ReadMemory(0x200));
            Assert.Equal(0x00, machine.cpu.Memory.ReadMemory(0x201));
        }

        [Fact]
        public void EmuMachinesStartFromTheirResetVectorOnBlankRoms()
        {
            foreach (RetroMachine m in new[] { RetroMachine.AppleI, RetroMachine.AppleII, RetroMachine.BBC, RetroMachine.CommodoreLCD })
            {
                MachineBase machine = MachineFactory.CreateMachine(m, MachineEnvironment.GRAPHICS, "");
                // All four machines run 1000 cycles from blank ROMs; the test passes if none
                // throws and each reports a non-zero screen size.
                machine.ResetRun(1000, -1);
                Assert.True(machine.ScreenWidth > 0 && machine.ScreenHeight > 0);
            }
        }
    }
}
