using Emulated.HW.Common.CPU;
using static Emulated.HW.Zilog.CPU.Z80.Registers;
using System.Diagnostics;

namespace Emulated.HW.Zilog.CPU.Z80
{
    public class Registers : RegistersBase
    {
        /// <summary>
        /// The unit is Stopwatch ticks per T-state, not seconds (see Z80ClockSpeed).
        /// </summary>
        internal float _tState; //One T-State = 1/ Z80ClockSpeed
        internal float z80ClockSpeed;
        internal ushort _absoluteAddress = 0;
        /// <summary>
        /// Remaining ticks of the current instruction. At zero, the next Tick fetches a new one.
        /// </summary>
        internal int _clockCycles;
        public Instruction CurrentInstruction;

        //One clock pulse = 1 tick  (168Mhz means 1 clock pulse occurs every 5.95 / units)
        //One machine cycle=4 clock pulse on Z80 (needs to handle 5 and 6 cycles)
        //The Z80 consumes 3 - 6 machine cycles ( / 4 )= between 3x4-6x4 (12-24 t 


        internal byte _currentOpCode;
        private RegisterInfo registerInfo;

        /// <summary>
        /// Values match bit positions in the F register: Z with C set is 0x41.
        /// </summary>
        [Flags]
        public enum Flags
        {
            C = 0x1,    //Carry
            N = 0x2,    // Add/Subtract
            P = 0x4,    // Parity/overflow
            X = 0x8,    // unused
            H = 0x10,   // Half Carry
            U = 0x20,   // undocumented
            Z = 0x40,   // Zero
            S = 0x80    // Sign
        }

        public byte A { get; set; } //Accumulator
        public Flags F { get; set; } //Flags
        public byte B { get; set; }
        public byte C { get; set; }
        public byte D { get; set; }
        public byte E { get; set; }
        public byte H { get; set; }
        public byte L { get; set; }
        public byte A1 { get; set; } //Alternative Accumulator
        public Flags F1 { get; set; } //Alternative Flags
        public byte B1 { get; set; }
        public byte C1 { get; set; }
        public byte D1 { get; set; }
        public byte E1 { get; set; }
        public byte H1 { get; set; }
        public byte L1 { get; set; }
        public byte I { get; set; } //Interrupt page address
        public byte R { get; set; } //Refresh Counter (Row Address Select for RAS)
        public ushort IX { get; set; }  //Index Register
        public ushort IY { get; set; } //Index Register
        public ushort SP { get; set; } //Stack Pointer


        public ushort AF
        {
            get
            {
                // A is the high byte: A=0x12 and F=0x34 give 0x1234.
                return (ushort)((int)F + (A << 8));
            }
        }
        public ushort HL
        {
            get
            {
                // H is the high byte: H=0x40 and L=0x00 give 0x4000.
                return (ushort)(L + (H << 8));
            }
        }
        public ushort BC
        {
            get
            {
                return (ushort)(((B) << 8) + C);
            }
        }
        public ushort DE
        {
            get
            {
                return (ushort)(((D) << 8) + E);
            }
        }

        /// <summary>
        /// Pair views are read-only and have no setters, so writes go through the byte properties.
        /// </summary>
        public ushort AF1
        {
            get { return (ushort)((int)F1 + (A1 << 8)); }
        }
        public ushort HL1
        {
            get
            {
                return (ushort)(L1 + (H1 << 8));
            }
        }
        public ushort BC1
        {
            get
            {
                return (ushort)(((B1) << 8) + C1);
            }
        }
        public ushort DE1
        {
            get
            {
                return (ushort)(((D1) << 8) + E1);
            }
        }

        public bool IFF1 { get; set; }
        public bool IFF2 { get; set; }
        public bool IsHalted { get; set; }
        public InterruptMode InterruptMode { get; set; }
        public ushort MEMPTR { get; set; } //Internal Pointer used for CALLs, RETs etc. However, can be written to with LD

        ///<summary>
        ///
        ///Q registers can impact SCFs and CCFs instructions. Specifically the CCF can send X and Y on data
        ///bus and even be altered by floating data bus. In other words X and Y can by hardware definition impact
        ///future runtime value on data bus. This does not apply to regular flag instructions.
        ///
        ///ADD, ADC, SUB, SBC, AND, XOR, OR, CP, NEG, DAA, CPL, SCF, CCF, BIT,
        ///IN r,(C) and all LD A,x instructions work as usual, they only clear Q to 0
        ///
        ///POP AF, POP IX, POP IY: These instructions will reset the target’s LD A,x: three undocumented
        ///
        ///PUSH AF: This instruction does not reset Q to zero, but an interrupt
        ///does, treat this instruction like BIT
        ///
        ///
        ///EXX, EX AF AF’, EX DE HL, EX (SP) HL, EX (SP) IX, EX (SP), IY: These instructions do not change Q. </summary>
        public Flags Q { get; set; }
        /// <summary>
        /// Cleared only by a hard reset.
        /// </summary>
        public long TotalTStates { get; set; }

        public float Z80ClockSpeed
        {
            get { return z80ClockSpeed; }
            set
            {
                z80ClockSpeed = value;

                // A float division 1/0 would give infinity, and Wait would never return. Zero
                // instead disables throttling.
                if (value == 0)
                {
                    _tState = 0;
                    return;
                }

                // At 4,000,000 Hz with a Stopwatch frequency of 10,000,000, one T-state is 2.5
                // ticks.
                _tState = (1 / value) * Stopwatch.Frequency; ;

            }
        }

        /// <summary>
        /// Bytes a device places on the data bus. Mode 0 looks for RST or CALL nn, and Mode 2 uses
        /// exactly one byte.
        /// </summary>
        public IList<byte> InterruptData { get; set; }

        /// <summary>
        /// Restarted on every Wait, so it only ever times a single wait.
        /// </summary>
        internal Stopwatch _sw = new Stopwatch();

        public Registers()
        {
            Reset(true);
        }
        public void Reset(bool hardReset = false)
        {
            _clockCycles = 0;
            // A soft reset sets both A and F pairs to 0xFF and SP to 0xFFFF. The other general
            // registers, IX, IY, MEMPTR and TotalTStates keep their values unless hardReset is
            // set.
            A1 = A = 0xFF;
            F1 = F = (Flags)0xFF;
            IFF1 = IFF2 = false;
            R = I = 0;
            PC = 0;
            SP = 0xFFFF;
            InterruptMode = InterruptMode.Mode0;
            IsHalted = false;
            Q = 0x0;
            if (hardReset)
            {
                L = H = E = D = B = C = 0;
                L1 = H1 = E1 = D1 = B1 = C1 = 0x0;
                IY = IX = 0x0;
                MEMPTR = 0;
                TotalTStates = 0;
            }
            // These are cleared on both soft and hard reset.
            CurrentInstruction = null;
            Cycles = 0;
            TotalInstructionsExecuted = 0;
            Crashed = false;
        }

        public string CalculateFlagsAsString()
        {
            // Index i matches flag bit i, with c at bit 0. F=0x41 gives "CnpxhuZs".
            char[] flagsAsString = new char[] { 'c', 'n', 'p', 'x', 'h', 'u', 'z', 's' };
            for (int i = 7; i >= 0; i--)
            {
                if (F.HasFlag((Flags)(1 << i)))
                {
                    flagsAsString[i] = char.ToUpper(flagsAsString[i]);
                }
            }
            return new string(flagsAsString);
        }

        public override RegisterInfo GetRegisterInfo()
        {

            RegisterDetail rd = null;
            // Entries are built once and later updated in place by name, so names here must match
            // those looked up below. Blank entries have no name and are never updated.
            if (registerInfo == null)
            {
                registerInfo = new RegisterInfo();
                registerInfo.Flags = CalculateFlagsAsString();
                registerInfo.AddRegister(new RegisterDetail("PC", PC, ""));
                registerInfo.AddRegister(new RegisterDetail("SP", SP, ""));
                registerInfo.AddRegister(new RegisterDetail()); //Add a blank for formatting
                registerInfo.AddRegister(new RegisterDetail("A", A, ""));
                registerInfo.AddRegister(new RegisterDetail("B", B, ""));
                registerInfo.AddRegister(new RegisterDetail("C", C, ""));
                registerInfo.AddRegister(new RegisterDetail("D", D, ""));
                registerInfo.AddRegister(new RegisterDetail("E", E, ""));
                registerInfo.AddRegister(new RegisterDetail("H", H, ""));
                registerInfo.AddRegister(new RegisterDetail("L", L, ""));
                registerInfo.AddRegister(new RegisterDetail()); //Add a blank for formatting
                registerInfo.AddRegister(new RegisterDetail("AF", AF, ""));
                registerInfo.AddRegister(new RegisterDetail("HL", HL, ""));
                registerInfo.AddRegister(new RegisterDetail("BC", BC, ""));
                registerInfo.AddRegister(new RegisterDetail("DE", DE, ""));
                registerInfo.AddRegister(new RegisterDetail()); //Add a blank for formatting
                registerInfo.AddRegister(new RegisterDetail("I", I, ""));
                registerInfo.AddRegister(new RegisterDetail("R", R, ""));
                registerInfo.AddRegister(new RegisterDetail("IX", IX, ""));
                registerInfo.AddRegister(new RegisterDetail("IY", IY, ""));
            }
            else
            {
                // The flag string is rebuilt on every call.
                registerInfo.Flags = CalculateFlagsAsString();
                rd = registerInfo.GetRegisterByName("PC");
                if (rd != null)
                {
                    rd.registerValue = PC;
                }
                rd = registerInfo.GetRegisterByName("SP");
                if (rd != null)
                {
                    rd.registerValue = SP;
                }
                rd = registerInfo.GetRegisterByName("A");
                if (rd != null)
                {
                    rd.registerValue = A;
                }
                rd = registerInfo.GetRegisterByName("B");
                if (rd != null)
                {
                    rd.registerValue = B;
                }
                rd = registerInfo.GetRegisterByName("C");
                if (rd != null)
                {
                    rd.registerValue = C;
                }
                rd = registerInfo.GetRegisterByName("D");
                if (rd != null)
                {
                    rd.registerValue = D;
                }
                rd = registerInfo.GetRegisterByName("E");
                if (rd != null)
                {
                    rd.registerValue = E;
                }
                rd = registerInfo.GetRegisterByName("H");
                if (rd != null)
                {
                    rd.registerValue = H;
                }
                rd = registerInfo.GetRegisterByName("L");
                if (rd != null)
                {
                    rd.registerValue = L;
                }
                rd = registerInfo.GetRegisterByName("AF");
                if (rd != null)
                {
                    rd.registerValue = AF;
                }
                rd = registerInfo.GetRegisterByName("HL");
                if (rd != null)
                {
                    rd.registerValue = HL;
                }
                rd = registerInfo.GetRegisterByName("BC");
                if (rd != null)
                {
                    rd.registerValue = BC;
                }
                rd = registerInfo.GetRegisterByName("DE");
                if (rd != null)
                {
                    rd.registerValue = DE;
                }
                rd = registerInfo.GetRegisterByName("I");
                if (rd != null)
                {
                    rd.registerValue = I;
                }
                rd = registerInfo.GetRegisterByName("R");
                if (rd != null)
                {
                    rd.registerValue = R;
                }
                rd = registerInfo.GetRegisterByName("IX");
                if (rd != null)
                {
                    rd.registerValue = IX;
                }
                rd = registerInfo.GetRegisterByName("IY");
                if (rd != null)
                {
                    rd.registerValue = IY;
                }
            }
            return registerInfo;
        }
    }
}
