using System.Diagnostics;
using System.Text;
using Emulated.HW.GeneralInstruments.Sound.AY_3_8910;
using AyReg = Emulated.HW.GeneralInstruments.Sound.AY_3_8910.Registers;
using SioPort = Emulated.HW.Zilog.SIO.SIO2.Registers;
using Emulated.HW.Zilog.SIO.SIO2;
using Emulated.Machines;
using EmulatedMachines.CPM.Tiki100;
using EmulatedMachines.Machine;

namespace RetroCore.Tests
{
    /// <summary>
    /// The Z80 CP/M machine, the Tiki-100, the AY-3-8910 and the Z80 SIO.
    /// </summary>
    public class CpmTikiTests
    {
        // LD C,9; LD DE,0112; CALL 5; LD C,2; LD E,'!'; CALL 5; JP 0; "HELLO Z80$"
        static readonly byte[] Hello = [0x0E, 0x09, 0x11, 0x12, 0x01, 0xCD, 0x05, 0x00, 0x0E, 0x02, 0x1E, 0x21,
            0xCD, 0x05, 0x00, 0xC3, 0x00, 0x00, .. Encoding.ASCII.GetBytes("HELLO Z80$")];

        // At 8000: video RAM in (system 44), fill it with FF, palette red into colour 15 (mode BF),
        // AY tone A period 0100 at full volume, then loop: row 0 of the keyboard into 9000.
        static readonly byte[] TikiProgram = Convert.FromHexString(
            "F33E44D31C21000011010001FF7F36FFEDB03E1FD3143EBFD30C" + "3E00D3163E00D317" + "3E01D3163E01D317" +
            "3E07D3163E3ED317" + "3E08D3163E0FD317" + "AFD300DB0032009018F6");

        [Fact]
        public void Z80CpmProgramPrintsThroughBdosAndEndsAtZero()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("hello.bin", Hello);
            string output = rc.Run("Z80CPM\nLOAD hello.bin 100\nRun 100\nQ\n");

            Assert.Contains("Initialized machine Generic Z80 CP/M Emulator", output);
            Assert.Contains("HELLO Z80!Stopping after", output);
        }

        [Fact]
        public void TikiShowsVideoRamPlaysTheAyAndReadsTheKeyboard()
        {
            MachineBase tiki = MachineFactory.CreateMachine(RetroMachine.Tiki100, MachineEnvironment.GRAPHICS, "");
            Assert.IsType<Tiki100Machine>(tiki);
            tiki.cpu.Load(TikiProgram, 0x8000);
            float loudest = 0;
            tiki.OnAudioAvailable += (s, e) => loudest = Math.Max(loudest, e.Samples.Max());

            // The reset runs through the blank ROM and RAM (NOPs) to the program at 8000.
            tiki.ResetRun(tiki.cycles_pr_frame, -1);
            for (int frame = 0; frame < 30; frame++)
                tiki.Run(tiki.cpu.CpuRegisters.PC, tiki.cycles_pr_frame * 2, true);
            Assert.Equal(0xFF, tiki.cpu.Memory.ReadMemory(0x9000));
            tiki.SDLKeyDown(new SDL2.SDL.SDL_Keysym { sym = SDL2.SDL.SDL_Keycode.SDLK_1 });
            tiki.Run(tiki.cpu.CpuRegisters.PC, tiki.cycles_pr_frame * 2, true);

            uint[] screen = tiki.GetDisplayBuffer();
            Assert.Equal(1024 * 256, screen.Length);
            Assert.Equal(0xFF0000FFu, screen[100 * 1024 + 500]);
            Assert.True(loudest > 0.1f);
            Assert.Equal(0xFE, tiki.cpu.Memory.ReadMemory(0x9000));
        }

        [Theory]
        [InlineData(RetroMachine.GenericZ80, "Stopping after")]
        [InlineData(RetroMachine.Tiki100, null)]
        public void EmuMenuOpensTheWindow(RetroMachine machine, string sign)
        {
            using var rc = new RetroCoreRunner();
            // The Z80 CP/M machine runs its blank RAM from 0x100 to the exit at 0; the Tiki-100
            // keeps running its blank ROM in the window's loop.
            var (text, running) = rc.RunWindow($"EMU\n{(int)machine + 1}\n", sign, sign == null ? 4000 : 20000);
            Assert.Contains($" {(int)machine + 1}  {machine}", text);
            Assert.DoesNotContain("Failed", text);
            Assert.DoesNotContain("not built", text);
            Assert.True(running, text);
            if (sign != null)
                Assert.Contains(sign, text);
        }

        static State Ay(params (AyReg reg, byte value)[] writes)
        {
            var ay = new State();
            ay.init(new ay38910Description { type = ay38910ChipType.AY38910_TYPE_8912, tick_hz = 2000000, sound_hz = 44100, magnitude = 0.5f });
            foreach (var (reg, value) in writes)
                ay.regs.write_reg((byte)reg, value);
            ay.update_values();
            ay.restart_env_shape();
            return ay;
        }

        static void Ticks(State ay, int n)
        {
            for (int i = 0; i < n; i++)
                ay.Tick();
        }

        [Fact]
        public void AyToneNoiseAndEnvelopeCountTheirPeriods()
        {
            // Tone A period 3: the output flips after 8 * 3 ticks, not before.
            State ay = Ay((AyReg.AY38910_REG_PERIOD_A_FINE, 3));
            Ticks(ay, 23);
            Assert.Equal(0u, ay.tone[0].bit);
            Ticks(ay, 1);
            Assert.Equal(1u, ay.tone[0].bit);
            // A period of 0 counts as 1 (channel B), and a coarse value counts 256 each.
            Assert.Equal(1, ay.tone[1].period);
            Assert.Equal(0x102, Ay((AyReg.AY38910_REG_PERIOD_C_FINE, 2), (AyReg.AY38910_REG_PERIOD_C_COARSE, 1)).tone[2].period);

            // Noise period 1: the 17-bit register shifts on every rising noise bit, fed bit 0 XOR bit 3.
            ay = Ay((AyReg.AY38910_REG_PERIOD_NOISE, 1));
            Ticks(ay, 8);
            Assert.Equal(0x10000u, ay.noise.rng);
            Ticks(ay, 8);
            Assert.Equal(0x10000u, ay.noise.rng);
            Ticks(ay, 8);
            Assert.Equal(0x8000u, ay.noise.rng);

            // Envelope period 1 steps every 16 ticks: shape 0 falls 15, 14, ... and stays at 0;
            // shape 13 (continue, attack, hold) rises to 15 and holds there.
            ay = Ay((AyReg.AY38910_REG_ENV_PERIOD_FINE, 1));
            Assert.Equal(15, ay.env.shape_state);
            Ticks(ay, 16);
            Assert.Equal(14, ay.env.shape_state);
            Ticks(ay, 16 * 40);
            Assert.Equal(0, ay.env.shape_state);
            ay = Ay((AyReg.AY38910_REG_ENV_PERIOD_FINE, 1), (AyReg.AY38910_REG_ENV_SHAPE_CYCLE, 13));
            Ticks(ay, 16 * 15);
            Assert.Equal(15, ay.env.shape_state);
            Ticks(ay, 16 * 40);
            Assert.Equal(15, ay.env.shape_state);
        }

        [Fact]
        public void SioVectorTellsTheHighestPendingSource()
        {
            var sio = new Z80SIO2();
            line_state irq = line_state.CLEAR_LINE;
            sio.m_out_int_cb = s => irq = s;
            void Reg(SioPort port, byte reg, byte value)
            {
                sio.Write(port, reg);
                sio.Write(port, value);
            }
            Reg(SioPort.Channel_B_Command, 2, 0x40);       // vector 40
            Reg(SioPort.Channel_B_Command, 1, 0x05);       // B: external interrupts, status affects vector
            Reg(SioPort.Channel_A_Command, 1, 0x02);       // A: transmit interrupts
            Reg(SioPort.Channel_A_Command, 4, 0x44);       // x16 clock, 1 stop bit
            Reg(SioPort.Channel_A_Command, 5, 0x68);       // transmit enable, 8 bits

            // Nothing pending: "channel B special receive" (3) is in bits 1-3.
            Reg(SioPort.Channel_B_Command, 0, 2);
            Assert.Equal(0x46, sio.Read(SioPort.Channel_B_Command));

            sio.dcd_w(CHANNEL.B, 1);                         // B external status
            Assert.Equal(line_state.ASSERT_LINE, irq);
            Assert.Equal(0x42, sio.read_vector());
            sio.Write(SioPort.Channel_A_Data, 0x41);       // A's buffer empties into the shift register
            Assert.Equal(0x48, sio.read_vector());           // A transmit comes before B

            // The acknowledge puts A's source under service, which holds back B until RETI.
            Assert.Equal(0x48, sio.z80daisy_irq_ack());
            Assert.Equal(line_state.CLEAR_LINE, irq);
            sio.return_from_interrupt();
            Assert.Equal(line_state.ASSERT_LINE, irq);
            Assert.Equal(0x42, sio.z80daisy_irq_ack());

            // Without "status affects vector" the vector is WR2 as written.
            Reg(SioPort.Channel_B_Command, 1, 0x01);
            Assert.Equal(0x40, sio.read_vector());

            // A second byte waits in the buffer while the first is sent: not empty.
            sio.Write(SioPort.Channel_A_Data, 0x42);
            Assert.Equal(0, sio.Read(SioPort.Channel_A_Command) & 0x04);
        }

        [Fact]
        public void SioReceivesACharacterAndVectorsToChannelAReceive()
        {
            var sio = new Z80SIO2();
            void Reg(SioPort port, byte reg, byte value)
            {
                sio.Write(port, reg);
                sio.Write(port, value);
            }
            Reg(SioPort.Channel_B_Command, 2, 0x40);
            Reg(SioPort.Channel_B_Command, 1, 0x04);         // status affects vector
            Reg(SioPort.Channel_A_Command, 4, 0x44);         // x16 clock, 1 stop bit
            Reg(SioPort.Channel_A_Command, 3, 0xC1);         // receive 8 bits
            Reg(SioPort.Channel_A_Command, 1, 0x10);         // interrupt on every character

            // Idle, start bit, 0x5A LSB first, stop bit; 16 receive clocks a bit.
            foreach (int bit in new[] { 1, 1, 0, 0, 1, 0, 1, 1, 0, 1, 0, 1, 1 })
            {
                sio.rxd_w(CHANNEL.A, bit);
                for (int i = 0; i < 16; i++)
                {
                    sio.rxc_w(CHANNEL.A, 0);
                    sio.rxc_w(CHANNEL.A, 1);
                }
            }
            Assert.Equal(0x4C, sio.read_vector());
            Assert.Equal(0x5A, sio.Read(SioPort.Channel_A_Data));
            Assert.Equal(0x46, sio.read_vector());
        }

        [Fact]
        public void TikiCtcReadsItsDownCounterTakesVectorWritesAndCountsTimeConstant0As256()
        {
            // IM 2 with the table at 9010. Channel 0: A5h, 64h (25600 T-states), count to 9100, vector
            // 10h; ~90000 T-states counting its interrupts in 9101; stopped (03h). Channel 1: A7h, 00h,
            // its interrupt (no EI) counted in 9102, copied to 9103 after ~40000 T-states; ~40000 more.
            using var rc = new RetroCoreRunner();
            rc.WriteFile("ctc.bin", Convert.FromHexString(
                "f331009f3e90ed47ed5e215580221090215e802212903ea5d3183e64d318db183200913e10d318fb01840d0b78b120fb" +
                "f33e03d3183ea7d319afd319fb0100060b78b120fb3a02913203910100060b78b120fbf376" +
                "e521019134e1fbed4d" + "e521029134e1ed4d"));
            string output = rc.Run("TIKI\nLOAD ctc.bin 8000\nRun 8000\nM 0x9100 4\nQ\n");

            Assert.Contains("[9100] 64 03 01 00 ", output);
        }

        [Fact]
        public void TikiAyReadsPortAByItsDirectionAndIsDeselectedFrom16()
        {
            // R7=3Fh: R14 to 9100; R7=7Fh, R14=55h: R14 to 9101; R8=0Fh, select 18h, write 00h, read to 9103:
            // R8 to 9102.
            using var rc = new RetroCoreRunner();
            rc.WriteFile("ay.bin", Convert.FromHexString(
                "3e07d3163e3fd3173e0ed316db173200913e07d3163e7fd3173e0ed3163e55d317db17320191" +
                "3e08d3163e0fd3173e18d3163e00d317db173203913e08d316db1732029176"));
            string output = rc.Run("TIKI\nLOAD ay.bin 8000\nRun 8000\nM 0x9100 4\nQ\n");

            Assert.Contains("[9100] FF 55 0F FF ", output);
        }
    }
}
