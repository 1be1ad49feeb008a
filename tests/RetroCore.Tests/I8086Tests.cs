using Emulated.HW.Intel.CPU.I8086;
using Emulated.Machines;
using Emulated.Machines.Intel.Generic8086;
using EmulatedMachines.Machine;

namespace RetroCore.Tests
{
    /// <summary>
    /// Intel 8086: the 8086 machine at the prompt and in the EMU menu, and the rules its programs
    /// rest on (flags, ModRM addressing, REP string operations, INT/IRET, MUL/DIV).
    /// </summary>
    public class I8086Tests
    {
        /// <summary>
        /// Writes code (and any extra blocks) into RAM, runs from 0000:0100 to HLT and returns the
        /// machine.
        /// </summary>
        static Generic8086Machine Run8086(byte[] code, params (uint address, byte[] bytes)[] blocks)
        {
            var m = new Generic8086Machine(MachineEnvironment.Console);
            foreach (var (address, bytes) in blocks.Prepend((0x100u, code)))
                for (int i = 0; i < bytes.Length; i++)
                    m.cpu.Memory.WriteMemory(address + (uint)i, bytes[i]);
            m.Run(0x100, 100000);
            Assert.True(m.cpu.CpuRegisters.CpuStopped, "the program did not reach HLT");
            return m;
        }

        static Registers Regs(Generic8086Machine m) => ((Cpu8086)m.cpu).regs;

        [Fact]
        public void Machine8086RunsALoadedProgramStepsAndStopsAtBreakpoint()
        {
            // 0300: mov sp,9000; mov ax,5; mov bx,7; add ax,bx; mov cx,4; xor dx,dx;
            // 0310: add dx,ax; loop 0310; mov si,400; mov di,500; mov cx,5; cld; rep movsb;
            // call 0340; mov word [84],350; mov word [86],0; int 21; hlt
            // 0340: mov [600],ax; ret    0350: mov byte [602],77; iret
            var prog = new byte[0x60];
            new byte[] { 0xBC, 0x00, 0x90, 0xB8, 0x05, 0x00, 0xBB, 0x07, 0x00, 0x01, 0xD8, 0xB9, 0x04, 0x00, 0x31, 0xD2,
                0x01, 0xC2, 0xE2, 0xFC, 0xBE, 0x00, 0x04, 0xBF, 0x00, 0x05, 0xB9, 0x05, 0x00, 0xFC, 0xF3, 0xA4,
                0xE8, 0x1D, 0x00, 0xC7, 0x06, 0x84, 0x00, 0x50, 0x03, 0xC7, 0x06, 0x86, 0x00, 0x00, 0x00, 0xCD, 0x21, 0xF4 }.CopyTo(prog, 0);
            new byte[] { 0xA3, 0x00, 0x06, 0xC3 }.CopyTo(prog, 0x40);
            new byte[] { 0xC6, 0x06, 0x02, 0x06, 0x77, 0xCF }.CopyTo(prog, 0x50);

            using var rc = new RetroCoreRunner();
            rc.WriteFile("prog.bin", prog);
            rc.WriteFile("data.bin", "HELLO");
            string output = rc.Run("8086\nLOAD prog.bin 300\nLOAD data.bin 400\nD 300 20\nPC 300\nS\nS 3\nBP 314\nRun 300\nRegs\n!BP 314\nRun\nRegs\nM 500 5\nM 600 3\nQ\n");

            Assert.Contains("Initialized machine 8086 Emulator", output);
            Assert.Contains("0x0000:0x0312 E2 FC              LOOP 0x0310", output);
            Assert.Contains("0x0000:0x031E F3 A4              REP MOVSB", output);
            Assert.Contains("#[0x0303] #[0x030B] ", output);
            Assert.Contains("#[0x0314] Register info", output);
            Assert.Contains("DX    [0x0030]", output);
            Assert.Contains("#[0x0332] Register info", output);
            Assert.Contains("AX    [0x000C]", output);
            Assert.Contains("SP    [0x9000]", output);
            Assert.Contains("[0500] 48 45 4C 4C 4F", output);
            Assert.Contains("[0600] 0C 00 77", output);
        }

        [Fact]
        public void SingleStepTrapsAfterEachInstructionAndModRMAddressesWrapAt1MB()
        {
            // mov sp,1000; mov di,400; mov word [4],130; mov byte [10],5A; pushf; pop ax; or ah,1;
            // push ax; popf; mov dx,FFFF; mov ds,dx; mov bl,[0020]; hlt
            // 0130 (INT 1): mov bp,sp; mov ax,[bp]; stosw; iret (logs the return IP at 0400)
            var prog = new byte[0x37];
            new byte[] { 0xBC, 0x00, 0x10, 0xBF, 0x00, 0x04, 0xC7, 0x06, 0x04, 0x00, 0x30, 0x01, 0xC6, 0x06, 0x10, 0x00, 0x5A,
                0x9C, 0x58, 0x80, 0xCC, 0x01, 0x50, 0x9D, 0xBA, 0xFF, 0xFF, 0x8E, 0xDA, 0x8A, 0x1E, 0x20, 0x00, 0xF4 }.CopyTo(prog, 0);
            new byte[] { 0x89, 0xE5, 0x8B, 0x46, 0x00, 0xAB, 0xCF }.CopyTo(prog, 0x30);

            using var rc = new RetroCoreRunner();
            rc.WriteFile("trap.bin", prog);
            // Step 18 (hex): nine instructions, then three traced ones with four handler steps each.
            string output = rc.Run("8086\nLOAD trap.bin 100\nPC 100\nStep 18\nRegs\nM 400 8\nQ\n");

            Assert.Contains("[0400] 1B 01 1D 01 21 01 00 00 ", output);
            Assert.Contains("BX    [0x005A]", output);
        }

        [Fact]
        public void DisassemblyShowsModRMOperandsGroupMembersRepAndBranchTargets()
        {
            // nop; nop; xor ax,ax; mov ds,ax; mul bx; mov [0500],ax; mov ax,[bx+si+4]; rep movsb; loop 010E
            using var rc = new RetroCoreRunner();
            rc.WriteFile("prog.bin", new byte[] { 0x90, 0x90, 0x31, 0xC0, 0x8E, 0xD8, 0xF7, 0xE3, 0xA3, 0x00, 0x05, 0x8B, 0x40, 0x04, 0xF3, 0xA4, 0xE2, 0xFC });
            string output = rc.Run("8086\nLOAD prog.bin 100\nD 100 12\nQ\n");

            Assert.Contains("0x0102 31 C0              XOR AX, AX", output);
            Assert.Contains("0x0104 8E D8              MOV DS, AX", output);
            Assert.Contains("0x0106 F7 E3              MUL BX", output);
            Assert.Contains("0x0108 A3 00 05           MOV [0500], AX", output);
            Assert.Contains("0x010B 8B 40 04           MOV AX, [BX+SI+04]", output);
            Assert.Contains("0x010E F3 A4              REP MOVSB", output);
            Assert.Contains("0x0110 E2 FC              LOOP 0x010E", output);
        }

        [Fact]
        public void DisassemblyShowsTheGroup3ImmediateForTestAlone()
        {
            // not bl; div bl; test bx,0001; test bl,05
            using var rc = new RetroCoreRunner();
            rc.WriteFile("prog.bin", new byte[] { 0xF6, 0xD3, 0xF6, 0xF3, 0xF7, 0xC3, 0x01, 0x00, 0xF6, 0xC3, 0x05 });
            string output = rc.Run("8086\nLOAD prog.bin 100\nD 100 B\nQ\n");

            Assert.Contains("0x0100 F6 D3              NOT BL\n", output.ReplaceLineEndings("\n"));
            Assert.Contains("0x0102 F6 F3              DIV BL\n", output.ReplaceLineEndings("\n"));
            Assert.Contains("0x0104 F7 C3 01 00        TEST BX, 0x0001", output);
            Assert.Contains("0x0108 F6 C3 05           TEST BL, 0x05", output);
        }

        [Fact]
        public void DisassemblyShowsWordImmediatesAndTheShiftCountOfOne()
        {
            // mov ax,1234; add bx,1000; ret 4; shl al,1; sar bx,1; call 0200:0100; jmp 0200:0100; nop
            using var rc = new RetroCoreRunner();
            rc.WriteFile("prog.bin", new byte[] { 0xB8, 0x34, 0x12, 0x81, 0xC3, 0x00, 0x10, 0xC2, 0x04, 0x00, 0xD0, 0xE0, 0xD1, 0xFB,
                0x9A, 0x00, 0x01, 0x00, 0x02, 0xEA, 0x00, 0x01, 0x00, 0x02, 0x90 });
            string output = rc.Run("8086\nLOAD prog.bin 100\nD 100 19\nQ\n").ReplaceLineEndings("\n");

            Assert.Contains("0x0100 B8 34 12           MOV AX, 0x1234\n", output);
            Assert.Contains("0x0103 81 C3 00 10        ADD BX, 0x1000\n", output);
            Assert.Contains("0x0107 C2 04 00           RETN 0x0004\n", output);
            Assert.Contains("0x010A D0 E0              SHL AL, 1\n", output);
            Assert.Contains("0x010C D1 FB              SAR BX, 1\n", output);
            Assert.Contains("0x010E 9A 00 01 00 02     CALL 0x0200:0x0100\n", output);
            Assert.Contains("0x0113 EA 00 01 00 02     JMP 0x0200:0x0100\n", output);
            Assert.Contains("0x0118 90                 NOP", output);
        }

        [Fact]
        public void EmuMenuMachineStartsFromTheResetVectorOnABlankBios()
        {
            MachineBase m = MachineFactory.CreateMachine(RetroMachine.Generic8086, MachineEnvironment.GRAPHICS, "");

            m.ResetRun(19656, -1);

            Assert.Equal("8086 Emulator", m.WindowTitle);
            Assert.Equal(640 * 480, m.GetDisplayBuffer().Length);
            Assert.False(m.cpu.CpuRegisters.Crashed);
            Assert.Equal(0xFFFF, ((Cpu8086)m.cpu).regs.CS);
        }

        [Fact]
        public void ArithmeticSetsTheFlags()
        {
            // mov al,7F; add al,1; hlt
            var r = Regs(Run8086(new byte[] { 0xB0, 0x7F, 0x04, 0x01, 0xF4 }));
            Assert.Equal(0x80, r.AL);
            Assert.True(r.OF && r.SF && r.AF);
            Assert.False(r.CF || r.ZF || r.PF);

            // mov al,0; sub al,1; hlt
            r = Regs(Run8086(new byte[] { 0xB0, 0x00, 0x2C, 0x01, 0xF4 }));
            Assert.Equal(0xFF, r.AL);
            Assert.True(r.CF && r.SF && r.AF && r.PF);
            Assert.False(r.OF);

            // stc; mov ax,FFFF; inc ax (keeps CF); mov bl,81; shl bl,1; hlt
            r = Regs(Run8086(new byte[] { 0xF9, 0xB8, 0xFF, 0xFF, 0x40, 0xB3, 0x81, 0xD0, 0xE3, 0xF4 }));
            Assert.Equal(0, r.AX);
            Assert.Equal(0x02, r.BL);
            Assert.True(r.CF && r.OF);

            // mov al,FE; cmp al,1; jl +2; mov bl,1; hlt   (signed -2 < 1, so BL stays 0)
            r = Regs(Run8086(new byte[] { 0xB0, 0xFE, 0x3C, 0x01, 0x7C, 0x02, 0xB3, 0x01, 0xF4 }));
            Assert.Equal(0, r.BL);
            Assert.Equal(0xFE, r.AL);
        }

        [Fact]
        public void ModRMFormsAddressMemoryAndRegisters()
        {
            // mov bx,200; mov si,4; mov byte [205],99; mov byte [bx+si],11; mov bp,310;
            // mov ax,10; mov ss,ax; mov byte [bp-2],22 (SS by default); mov word [220],1234; mov al,55; mov bl,al; mov ax,100; mov es,ax;
            // mov byte es:[0],33; lea ax,[bx+si-1]; hlt
            var m = Run8086(new byte[] { 0xBB, 0x00, 0x02, 0xBE, 0x04, 0x00, 0xC6, 0x06, 0x05, 0x02, 0x99, 0xC6, 0x00, 0x11,
                0xBD, 0x10, 0x03, 0xB8, 0x10, 0x00, 0x8E, 0xD0, 0xC6, 0x46, 0xFE, 0x22, 0xC7, 0x06, 0x20, 0x02, 0x34, 0x12, 0xB0, 0x55, 0x88, 0xC3,
                0xB8, 0x00, 0x01, 0x8E, 0xC0, 0x26, 0xC6, 0x06, 0x00, 0x00, 0x33, 0x8D, 0x40, 0xFF, 0xF4 });
            var mem = m.cpu.Memory;

            Assert.Equal(0x11, mem.ReadMemory(0x204));
            Assert.Equal(0x99, mem.ReadMemory(0x205));
            Assert.Equal(0x22, mem.ReadMemory(0x40E));
            Assert.Equal(0x1234, mem.ReadMemoryW(0x220));
            Assert.Equal(0x55, Regs(m).BL);
            Assert.Equal(0x33, mem.ReadMemory(0x1000));
            Assert.Equal(0x258, Regs(m).AX); // BX is 0x255 after mov bl,al
        }

        [Fact]
        public void RepStringOperationsRepeatAndStopOnTheirCondition()
        {
            // rep movsb of "ABCDE" 200->300; put 'X' at 302; repe cmpsb; mov dx,cx;
            // rep stosb '*' x3 at 400; repne scasb for 'D' from 200; hlt
            var m = Run8086(new byte[] { 0xBE, 0x00, 0x02, 0xBF, 0x00, 0x03, 0xB9, 0x05, 0x00, 0xFC, 0xF3, 0xA4,
                0xBE, 0x00, 0x02, 0xBF, 0x00, 0x03, 0xC6, 0x06, 0x02, 0x03, 0x58, 0xB9, 0x05, 0x00, 0xF3, 0xA6, 0x89, 0xCA,
                0xBF, 0x00, 0x04, 0xB9, 0x03, 0x00, 0xB0, 0x2A, 0xF3, 0xAA,
                0xBF, 0x00, 0x02, 0xB9, 0x10, 0x00, 0xB0, 0x44, 0xF2, 0xAE, 0xF4 },
                (0x200, "ABCDE"u8.ToArray()));
            var mem = m.cpu.Memory;
            var r = Regs(m);

            Assert.Equal((byte)'A', mem.ReadMemory(0x300));
            Assert.Equal((byte)'E', mem.ReadMemory(0x304));
            Assert.Equal(2, r.DX);
            Assert.Equal(0x2A, mem.ReadMemory(0x402));
            Assert.Equal(0, mem.ReadMemory(0x403));
            Assert.Equal(0x204, r.DI);
            Assert.Equal(12, r.CX);
            Assert.True(r.ZF);
        }

        [Fact]
        public void IntAndIretSaveAndRestoreTheState()
        {
            // mov sp,1000; vector 20 -> 0000:0140; sti; int 20; vector 0 -> 0000:0150;
            // mov ax,10; mov cl,0; div cl (divide error -> int 0); hlt
            // 0140: pushf; pop dx; mov si,sp; iret     0150: mov bx,77; iret
            var m = Run8086(new byte[] { 0xBC, 0x00, 0x10, 0xC7, 0x06, 0x80, 0x00, 0x40, 0x01, 0xC7, 0x06, 0x82, 0x00, 0x00, 0x00,
                0xFB, 0xCD, 0x20, 0xC7, 0x06, 0x00, 0x00, 0x50, 0x01, 0xC7, 0x06, 0x02, 0x00, 0x00, 0x00,
                0xB8, 0x0A, 0x00, 0xB1, 0x00, 0xF6, 0xF1, 0xF4 },
                (0x140, new byte[] { 0x9C, 0x5A, 0x89, 0xE6, 0xCF }),
                (0x150, new byte[] { 0xBB, 0x77, 0x00, 0xCF }));
            var r = Regs(m);

            Assert.Equal(0x0FFA, r.SI);
            Assert.Equal(0, r.DX & 0x200);
            Assert.Equal(0x125, m.cpu.Memory.ReadMemoryW(0x0FFA)); // the divide error pushes the next IP
            Assert.Equal(0x77, r.BX);
            Assert.True(r.IF);
            Assert.Equal(0x1000, r.SP);
            Assert.Equal(0x126u, r.PC);
        }

        [Fact]
        public void MultiplyAndDivideUnsignedAndSigned()
        {
            // mov ax,1234; mov bx,100; mul bx; mov cx,1000; div cx; mov si,ax; mov di,dx;
            // mov al,-3; mov bl,5; imul bl; mov cl,4; idiv cl; hlt
            var r = Regs(Run8086(new byte[] { 0xB8, 0x34, 0x12, 0xBB, 0x00, 0x01, 0xF7, 0xE3, 0xB9, 0x00, 0x10, 0xF7, 0xF1,
                0x89, 0xC6, 0x89, 0xD7, 0xB0, 0xFD, 0xB3, 0x05, 0xF6, 0xEB, 0xB1, 0x04, 0xF6, 0xF9, 0xF4 }));

            Assert.Equal(0x0123, r.SI);
            Assert.Equal(0x0400, r.DI);
            Assert.Equal(0xFDFD, r.AX);
        }
    }
}
