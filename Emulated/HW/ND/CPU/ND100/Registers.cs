/*
 * Holds the emulated CPU's processor state beyond a single register set: sixteen GeneralRegisters,
 * one per program level, with currentRegisters pointing at the set for PIL, plus interrupt,
 * paging, error and control-store registers. doTRA and doTRR map TRA and TRR register numbers onto
 * these fields. Several reads have side effects, such as clearing IIC and IID or unlocking PEA,
 * PES and PGS. The constructor builds the level sets and calls ResetRegs, which clears them,
 * returns to level 0 and resets interrupt and paging state. GetRegisterInfo builds a display list
 * once and refreshes its values on later calls.
 */
using Emulated.HW.Common.CPU;
using Emulated.Lib;
using System;

namespace Emulated.HW.ND.CPU.ND100
{
    public class Registers : RegistersBase
    {
        public enum STATE : int
        {
            OPCOM = 0,
            RUN = 1,
            STOP = 2,
            HALT = 3,
        }

        /// <summary>
        /// Returns fetchedInstructionRef only when it is a FetchedInstruction, otherwise null.
        /// </summary>
        new public FetchedInstruction fetched
        {
            get
            {
                return fetchedInstructionRef as FetchedInstruction;
            }
        }
        
        //Used by Halt/start operations.
        public STATE runState { get; set; } = STATE.HALT;

        // The CPU type
        public readonly CpuND100.CpuType cpuType = CpuND100.CpuType.ND100;
        public readonly CpuND100.MMSType mmsType;
        public readonly CpuND100.FPPType fppType;

        /// <summary>
        /// Indexed by program level 0 to 15; the constructor fills all sixteen.
        /// </summary>
        public GeneralRegisters[] generalRegisters;

        //Debugging Control Store reads & writes
        private int csReads = 0, csWrites = 0;

        /// <summary>
        /// Points at the generalRegisters entry of the current level. SetProgramlevel and ResetRegs
        /// move it, and PC, STS_Register and most TRA and TRR cases work through it.
        /// </summary>
        public GeneralRegisters currentRegisters;
        private Common.CPU.RegisterInfo registerInfo;
        /// <summary>
        /// One 16-bit word for each possible value of X, so any X indexes in range.
        /// </summary>
        private ushort[] controlStore = new ushort[0x10000];

        public bool IONI { get; set; }
        public bool PONI { get; set; }
        public bool SEXI { get; set; }
        public bool N100 { get; set; }

        public byte PIL { get; set; }
        /// <summary>
        /// P of the current level; the setter keeps only the low 16 bits of the value.
        /// </summary>
        public override uint PC { get { return currentRegisters.P; } set { currentRegisters.P = (ushort)value; } }
        
        /// <summary>
        /// ResetRegs does not touch ALD, so a changed value survives a reset.
        /// </summary>
        public int ALD { get; set; } = 0x370;  // 880 default value of ALD on OPCOM start
        public int PANS { get; set; }
        public int PANC { get; set; }
        public int LMP { get; set; }
        public int OPR { get; set; }
        public byte PVL { get; set; }
        public int ACTL { get; set; }
        public int CSR { get; set; }
        public int LCIL { get; set; }
        public int UCIL { get; set; }
        public int PID { get; set; }
        public int PIE { get; set; }
        internal bool checkit { get; set; }

        /// <summary>
        /// Computed from PID and PIE on every read.
        /// </summary>
        public byte PK { get { return this.CalcInterruptCode(); } }

        public PagingTables pagingTables;
        public ushort[] PCR;

        /// <summary>
        /// Returns the number of the highest bit set in both PID and PIE. For example, PID 0x00A0
        /// and PIE 0x00F0 give 0x00A0, whose highest bit is 7. Nothing pending and only bit 0
        /// pending both give 0.
        /// </summary>
        public byte CalcInterruptCode()
        {
            ushort ipe = (ushort)(this.PID & this.PIE);
            if (ipe != 0)
            {
                for (int i = 15; i >= 0; i--)
                {
                    if ((ipe & (1 << i)) != 0)
                    {
                        return (byte)i;
                    }
                }
            }
            return 0x00;
        }


        /// <summary>
        /// Same scan over IID and IIE, but limited to bits 10 down to 0, so higher bits never
        /// produce a level.
        /// </summary>
        private byte CalcInternalInterruptLevel()
        {
            ushort iipe = (ushort)(this.IID & this.IIE);
            if (iipe == 0)
            {
                return 0;
            }
            for (int i = 10; i >= 0; i--)
            {
                if ((iipe & (1 << i)) != 0)
                {
                    return (byte)i;
                }
            }

            return 0;
        }

        public int IIC { get; set; }

        /// <summary>
        /// Stores the result in IIC; any level other than 1 is logged.
        /// </summary>
        public void RecalculateIIC()
        {
            IIC = CalcInternalInterruptLevel();
            if (IIC != 1)
            {
                Logger.Log($"IIC Recalculated to {IIC}. IID={IID:X4} and IIE={IIE:X4}", Logger.LogLevel.INFO);
            }

        }

        public int IIE { get; set; }
        public uint IID { get; set; }

        private ushort pic_mask;
        private ushort pic_status;
       
        /// <summary>
        /// Switches to program level newLevel. Levels 16 and above fail, and the same level
        /// succeeds without changes. Otherwise currentRegisters moves to that level's set and the
        /// old PIL is saved in PVL. For example, from level 0, SetProgramlevel(3) gives PIL 3 and
        /// PVL 0, and a second call with 3 keeps PVL 0.
        /// </summary>
        public bool SetProgramlevel(byte newLevel)
        {
            if (newLevel < 0)
            {
                return false;
            }
            if (newLevel >= 16)
            {
                return false;
            }

            if (newLevel == this.PIL)
            {
                return true;
            }
            this.currentRegisters = this.generalRegisters[newLevel];
            this.PVL = this.PIL;
            this.PIL = newLevel;

            return true;
        }

        /// <summary>
        /// The readonly types are set before ResetRegs, which reads cpuType for N100 and, through
        /// ResetRegsMMS, mmsType for the paging tables.
        /// </summary>
        public Registers(CpuND100.CpuType cputype = CpuND100.CpuType.ND100, CpuND100.MMSType mmstype = CpuND100.MMSType.MMS1, CpuND100.FPPType fpptype = CpuND100.FPPType.FPP32)
        {
            cpuType = cputype;
            mmsType = mmstype;
            fppType = fpptype;

            generalRegisters = new GeneralRegisters[16];

            for (int i = 0; i < generalRegisters.Length; i++)
            {
                generalRegisters[i] = new GeneralRegisters();
            }
            ResetRegs();


        }

        /// <summary>
        /// Clears every level's registers, returns to level 0 with PVL 0, turns off IONI, PONI and
        /// SEXI, sets N100 for any CPU type other than ND100, and sets runState to RUN. This
        /// replaces the HALT initial value on construction.
        /// </summary>
        internal void ResetRegs()
        {
            int i;
            for (i = 0; i < generalRegisters.Length; i++)
            {
                generalRegisters[i].Clear();
            }

            this.PVL = this.PIL = 0;
            currentRegisters = generalRegisters[0];
            this.PONI = this.SEXI = this.IONI = false;

            this.N100 = (cpuType != CpuND100.CpuType.ND100);

            this.runState = STATE.RUN;

            // Resets the interrupt, paging and PCR state; PGS_Locked, ECCR, PEA and PES are left
            // as they are.
            ResetRegsMMS();


        }

        /// <summary>
        /// The list is built once, on the first call, in the order of the AddRegister calls. Later
        /// calls only refresh values by name, so a register added to the build branch also needs an
        /// update in the second branch to change after the first call.
        /// </summary>
        public override Common.CPU.RegisterInfo GetRegisterInfo()
        {
            Common.CPU.RegisterDetail r = null;
            if (registerInfo == null)
            {
                string emptystring = "";

                registerInfo = new Common.CPU.RegisterInfo();
                // Flags use the letter form from ReadString.
                registerInfo.Flags = currentRegisters.STS.ReadString();

                registerInfo.AddRegister(new Common.CPU.RegisterDetail("PIL", (ushort)PIL, Numeric.NumericPresentation.HEX8, emptystring));
                registerInfo.AddRegister(new Common.CPU.RegisterDetail("PVL", (ushort)PVL, Numeric.NumericPresentation.HEX8, emptystring));
                // PCR of the current level, with the text from calcPCR as its alias.
                registerInfo.AddRegister(new Common.CPU.RegisterDetail("PCR", PCR[this.PIL], Numeric.NumericPresentation.HEX16, this.calcPCR()));
                registerInfo.AddRegister(new Common.CPU.RegisterDetail());

                registerInfo.AddRegister(new Common.CPU.RegisterDetail("A", currentRegisters.A, emptystring));
                registerInfo.AddRegister(new Common.CPU.RegisterDetail("D", currentRegisters.D, emptystring));
                registerInfo.AddRegister(new Common.CPU.RegisterDetail("T", currentRegisters.T, emptystring));
                registerInfo.AddRegister(new Common.CPU.RegisterDetail("L", currentRegisters.L, emptystring));
                registerInfo.AddRegister(new Common.CPU.RegisterDetail("X", currentRegisters.X, emptystring));
                registerInfo.AddRegister(new Common.CPU.RegisterDetail("B", currentRegisters.B, emptystring));
                registerInfo.AddRegister(new Common.CPU.RegisterDetail("P", currentRegisters.P, emptystring));
                registerInfo.AddRegister(new Common.CPU.RegisterDetail());

                ushort ea = 0;
                // EA is 0 unless the fetched instruction has computed its effective address.
                if (fetched != null && fetched.IsEffectiveAddressCalculated)
                {
                    ea = (ushort)fetched.EffectiveAddress;
                }

                registerInfo.AddRegister(new Common.CPU.RegisterDetail("EA", ea, emptystring));
                registerInfo.AddRegister(new Common.CPU.RegisterDetail());

                registerInfo.AddRegister(new Common.CPU.RegisterDetail("IONI", this.IONI, ""));
                registerInfo.AddRegister(new Common.CPU.RegisterDetail("PONI", this.PONI, ""));
                registerInfo.AddRegister(new Common.CPU.RegisterDetail("SEXI", this.SEXI, ""));
                registerInfo.AddRegister(new Common.CPU.RegisterDetail());
                registerInfo.AddRegister(new Common.CPU.RegisterDetail("IID", (ushort)IID, ""));
                registerInfo.AddRegister(new Common.CPU.RegisterDetail("IIE", (ushort)IIE, ""));
                registerInfo.AddRegister(new Common.CPU.RegisterDetail());
                registerInfo.AddRegister(new Common.CPU.RegisterDetail("PID", (ushort)PID, ""));
                registerInfo.AddRegister(new Common.CPU.RegisterDetail("PIE", (ushort)PIE, ""));
            }
            else
            {
                // Updates look entries up by name and skip any name that is missing.
                registerInfo.Flags = currentRegisters.STS.ReadString();
                r = registerInfo.GetRegisterByName("PIL");
                if (r != null)
                {
                    r.registerValue = PIL;
                }
                r = registerInfo.GetRegisterByName("PVL");
                if (r != null)
                {
                    r.registerValue = PVL;
                }
                r = registerInfo.GetRegisterByName("PCR");
                if (r != null)
                {
                    r.registerValue = PCR[PIL];
                    r.registerAlias = this.calcPCR();
                }

                r = registerInfo.GetRegisterByName("A");
                if (r != null) { r.registerValue = currentRegisters.A; }
                r = registerInfo.GetRegisterByName("D");
                if (r != null) r.registerValue = currentRegisters.D;
                r = registerInfo.GetRegisterByName("T");
                if (r != null) r.registerValue = currentRegisters.T;
                r = registerInfo.GetRegisterByName("L");
                if (r != null) r.registerValue = currentRegisters.L;
                r = registerInfo.GetRegisterByName("X");
                if (r != null) r.registerValue = currentRegisters.X;
                r = registerInfo.GetRegisterByName("B");
                if (r != null) r.registerValue = currentRegisters.B;
                r = registerInfo.GetRegisterByName("P");
                if (r != null) r.registerValue = currentRegisters.P;

                r = registerInfo.GetRegisterByName("EA");
                ushort ea = 0;
                if (fetched != null && fetched.IsEffectiveAddressCalculated)
                {
                    ea = (ushort)fetched.EffectiveAddress;
                }
                if (r != null) r.registerValue = ea;

                // Booleans are stored as 1 or 0.
                r = registerInfo.GetRegisterByName("IONI"); if (r != null) r.registerValue = (uint)(this.IONI ? 1 : 0);
                r = registerInfo.GetRegisterByName("PONI"); if (r != null) r.registerValue = (uint)(this.PONI ? 1 : 0);
                r = registerInfo.GetRegisterByName("SEXI"); if (r != null) r.registerValue = (uint)(this.SEXI ? 1 : 0);
                r = registerInfo.GetRegisterByName("IID"); if (r != null) r.registerValue = (ushort)IID;
                r = registerInfo.GetRegisterByName("IIE"); if (r != null) r.registerValue = (ushort)IIE;
                r = registerInfo.GetRegisterByName("PID"); if (r != null) r.registerValue = (ushort)PID;
                r = registerInfo.GetRegisterByName("PIE"); if (r != null) r.registerValue = (ushort)PIE;

            }
            return registerInfo;
        }

        /// <summary>
        /// Decodes the current level's PCR. The ring comes from bits 0-1, and bit 2 chooses the
        /// layout: APT in bits 7-10 and PT in bits 11-14 when it is set, otherwise APT in bits 7-8
        /// and PT in bits 9-10. For example, 0x0A05 gives "R:1 16pt PT:1 APT:4".
        /// </summary>
        private string calcPCR()
        {
            int PCRValue = this.PCR[this.PIL];
            string result = "";
            int ring = (PCRValue & 3);
            int PT = 0;    // 2Pt 
            int APT = 0;   // AP
            result += $"R:{ring} ";
            if ((PCRValue & 0x04) != 0) // Four point bit
            {
                result += "16pt ";
                APT = (PCRValue >> 7) & 0x0f;
                PT = (PCRValue >> 11) & 0x0f;
            }
            else
            {
                result += $"4pt ";
                APT = (PCRValue >> 7) & 0x03;
                PT = (PCRValue >> 9) & 0x03;
            }
            result += $"PT:{PT} APT:{APT}";
            return result;
        }


        public ushort ECCR { get; set; }

        /// <summary>
        /// Logs a decoded description only when the value changes and INFO logging is on; setting
        /// the same value again does nothing.
        /// </summary>
        internal void SetECCR(ushort val)
        {
            if (ECCR != val)
            {
                ECCR = val;

                if (Logger.IsLogEnabled(Logger.LogLevel.INFO))
                {
                    string s = "";
                    if ((ECCR & 0x01) != 0)
                    {
                        s += "[0TS | Simulate memory error in bit 0] ";
                    }
                    if ((ECCR & 0x02) != 0)
                    {
                        s += "[15T | Simulate memory error in bit 15] ";
                    }
                    if ((ECCR & 0x04) != 0)
                    {
                        s += "[ANY | Enable parity interrup on all errors] ";
                    }
                    if ((ECCR & 0x08) != 0)
                    {
                        s += "[DIS | Disable ECC System and parity interrupt] ";
                    }
                    if ((ECCR & 0x10) != 0)
                    {
                        s += "[6TS | Simualate memory error in bit 6] ";
                    }
                    Logger.Log("ECCR = " + Numeric.Num2Str(ECCR, 4) + " " + s, Logger.LogLevel.INFO);
                }
            }
        }

        public ushort PEA { get; internal set; }

        internal bool PEA_Locked { get; set; } = false;

        /// <summary>
        /// The first value after a clear or unlock is kept, and later calls are ignored until
        /// ClearPEA or UnlockPEA. UnlockPEA is called by a TRA read of PEA.
        /// </summary>
        public void SetPEA(ushort value)
        {
            if (PEA_Locked) return;
            PEA = value;
            PEA_Locked = true;
        }

        public void ClearPEA()
        {
            PEA = 0;
            PEA_Locked = false;
        }

        public void UnlockPEA()
        {
            PEA_Locked = false;
        }


        public ushort PES { get; internal set; }
        internal bool PES_Locked { get; set; } = false;
        /// <summary>
        /// Same first-value-wins rule as PEA; the TRA read of PEA unlocks both.
        /// </summary>
        public void SetPES(ushort value)
        {
            if (PES_Locked) return;
            PES = value;
            PES_Locked = true;
        }
        public void ClearPES()
        {
            PES = 0;
            PES_Locked = false;
        }
        public void UnlockPES()
        {
            PES_Locked = false;
        }

        public int PGS { get; set; }
        public bool PGS_Locked { get; set; }

        /// <summary>
        /// Unlike PEA and PES, zero does not lock, so PGS keeps taking values until a non-zero one
        /// arrives; a TRA read of PGS clears and unlocks it.
        /// </summary>
        public void SetPGS(ushort value)
        {
            if (PGS_Locked) return;
            PGS = value;
            if (value != 0) PGS_Locked = true;
        }



        public ushort STBNK { get; internal set; }
        public ushort STSRT { get; internal set; }
        public ushort CMBUK { get; internal set; }

        /// <summary>
        /// Clears the interrupt registers, sets ACTL to 1, builds new PagingTables for mmsType, and
        /// replaces PCR with sixteen zero entries.
        /// </summary>
        private void ResetRegsMMS()
        {

            this.IIE = 0x0000;
            this.IID = 0x0000;
            this.PID = 0x0000;
            this.PIE = 0x0000;

            this.ACTL = 0x0001;

            this.pagingTables = new PagingTables(mmsType);

            this.PGS = 0;

            PCR = new ushort[16];
            for (int i = 0; i < 16; i++)
            {
                PCR[i] = 0x00;
            }
        }


        /// <summary>
        /// Builds the upper byte of the status word: IONI in bit 15, PONI 14, SEXI 13, N100 12 and
        /// PIL in bits 8-11, with the low byte 0.
        /// </summary>
        public ushort ReadHiBits()
        {
            int v = 0;
            if (IONI) v = v | 0x8000;
            if (PONI) v = v | 0x4000;
            if (SEXI) v = v | 0x2000;
            if (N100) v = v | 0x1000;

            v = v | ((PIL & 0x0f) << 8);

            return (ushort)v;
        }


        /// <summary>
        /// Clears the crash flag and sets the CPU running.
        /// </summary>
        public override void ClearHalt()
        {
            Crashed = false;
            runState = STATE.RUN;
        }

        private ushort ReadStatus()
        {
            return (pic_mask);
        }

        private void LoadStatus(ushort status)
        {
            Console.WriteLine($"Load status: {status:X4}");
            this.pic_mask = status;
        }

        private ushort ReadMask()
        {
            return pic_mask;
        }

        private void LoadMask(ushort mask)
        {
            Console.WriteLine($"Load mask: {mask:X4}");
            this.pic_mask = mask;

        }
        /// <summary>
        /// Sets IIE and raises checkit.
        /// </summary>
        public void TRR_IIE(ushort A)
        {
           this.IIE = A;
            checkit = true;
        }
        public ushort TRA_PID()
        {
            return (ushort)this.PID;
        }

        public void TRR_PID(ushort A)
        {
           this. PID = A;
        }

        private ushort TRA_PIE()
        {
            return (ushort)this.PIE;
        }

        public void TRR_PIE(ushort A)
        {
            this.PIE = A;
            this.checkit = true;

        }

        /// <summary>
        /// Reading IIC consumes it: IIC and IID both become 0 and checkit is raised, so a second
        /// read returns 0 unless IIC is set again.
        /// </summary>
        private ushort TRA_IIC()
        {
            ushort A = (ushort)IIC;
            IIC = 0;
            IID = 0;
            this.checkit = true;

            return A;
        }

        /// <summary>
        /// Rearranges bits of q: bits 2-5 end up in bits 0-3, bit 7 ends up in bit 15, and when bit
        /// 6 is set a fixed mask is ORed in. For example, q = 0x84 gives a = 0x0003 before the
        /// rotate and 0x8001 after it.
        /// </summary>
        private ushort PicFM(ushort q) //PC PROCESS CODE
        {
            ushort w;
            ushort msk;
            ushort a;

            a = (ushort)(q & 0x3C);
            a = (ushort)(a >> 1);
            msk = (ushort)(q & 128);
            w = (ushort)(q & 64);

            if (msk != 0) a = (ushort)(a | 1);

            a = (ushort)((a >> 1) | ((a & 1) << 15));

            if (w == 0) return (a);

            a = (ushort)(a | 77760);

            return (a);
        }

        private void CLR14()
        {

        }

        /// <summary>
        /// Exposes only the low byte of the current level's status; higher bits are dropped on
        /// write and read back as 0.
        /// </summary>
        public ushort STS_Register
        {
            get { return currentRegisters.STS.ReadBits(); }
            set { currentRegisters.STS.WriteBits((byte)value); }
        }

        /// <summary>
        /// Exchanges the two bytes, so 0x1234 becomes 0x3412.
        /// </summary>
        private ushort Swap(ushort A)
        {
            return (ushort)((A >> 8 & 255) | (A & 255) << 8);
        }

        /// <summary>
        /// Reads a register of any level, not just the current one; registers other than the seven
        /// listed give 0.
        /// </summary>
        internal ushort ReadInternalRegister(ROPRegister register, byte level)
        {
            switch (register)
            {
                case ROPRegister.D:
                    return generalRegisters[level].D;

                case ROPRegister.P:
                    return generalRegisters[level].P;

                case ROPRegister.B:
                    return generalRegisters[level].B;

                case ROPRegister.L:
                    return generalRegisters[level].L;

                case ROPRegister.A:
                    return generalRegisters[level].A;

                case ROPRegister.T:
                    return generalRegisters[level].T;

                case ROPRegister.X:
                    return generalRegisters[level].X;

                default:
                    break;
            }
            return 0;
        }

        /// <summary>
        /// Writes a register of any level; registers other than the seven listed are ignored.
        /// </summary>
        internal void WriteInternalRegister(ROPRegister register, byte level, ushort value)
        {
            switch (register)
            {

                case ROPRegister.D:
                    generalRegisters[level].D = value; break;
                case ROPRegister.P:
                    generalRegisters[level].P = value; break;
                case ROPRegister.B:
                    generalRegisters[level].B = value; break;
                case ROPRegister.L:
                    generalRegisters[level].L = value; break;
                case ROPRegister.A:
                    generalRegisters[level].A = value; break;
                case ROPRegister.T:
                    generalRegisters[level].T = value; break;
                case ROPRegister.X:
                    generalRegisters[level].X = value; break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Writes val to the register selected by r; unlisted register numbers are ignored.
        /// </summary>
        public void doTRR(AccumulatorTransferFromARegister r, ushort val)
        {
            bool doLog = Logger.IsLogEnabled(Logger.LogLevel.INFO);
            switch (r)
            {
                case AccumulatorTransferFromARegister.PANC:
                    PANC = val;
                    break;
                case AccumulatorTransferFromARegister.STS:
                    // Only the low byte reaches the flags; the upper byte that doTRA reports comes
                    // from other fields.
                    currentRegisters.STS.WriteBits((byte)(val & 0xff));
                    break;
                case AccumulatorTransferFromARegister.LMP:
                    LMP = val;
                    break;
                case AccumulatorTransferFromARegister.PCR:
                    // The target level comes from bits 3-6 of the value itself, so 0x0018
                    // addresses level 3.
                    int level = (val >> 3) & 0x0f;

                    // On MMS1, bit 2 is cleared before storing, so calcPCR shows 4pt for that
                    // level.
                    if (mmsType == CpuND100.MMSType.MMS1 && (val & 0x04) != 0)
                    {
                        val = (ushort)(val & (~0x04));
                    }

                    if (Logger.IsLogEnabled(Logger.LogLevel.INFO))
                    {
                        if (PCR[level] != val)
                        {
                            string loginfo = "";
                            int ring = (val & 0x03);
                            int PT = 0;    // 2Pt
                            int APT = 0;   // Ap

                            loginfo += $"[Ring {ring}] ";

                            if ((val & 0x04) != 0 && mmsType == CpuND100.MMSType.MMS2)
                            {
                                loginfo += "[16pt ]";
                                APT = (val >> 7) & 0x0f;
                                PT = (val >> 11) & 0x0f;

                            }
                            else
                            {
                                loginfo += "[4pt ]";
                                APT = (val >> 7) & 0x03;
                                PT = (val >> 9) & 0x03;
                            }
                            loginfo += $"[PT {PT}] [APT {APT}]";

                            Logger.Log($"Setting PCR on Level {level} = 0x{val:X2} {loginfo}", Logger.LogLevel.INFO);
                        }
                    }
                    PCR[level] = (ushort)val;
                    break;
                case AccumulatorTransferFromARegister.IIE:
                    TRR_IIE(val);
                    if (doLog)
                    {
                        Logger.Log($"Setting IIE=0x{this.IIE:X4} A={val:X4} IID={IID:X4} PID={PID:X4} Z={this.currentRegisters.STS.Z}", Logger.LogLevel.INFO);
                    }
                    break;
                case AccumulatorTransferFromARegister.PID:
                    this.TRR_PID(val);
                    if (doLog)
                    {
                        Logger.Log($"Setting PID=0x{PID:X4} A={val:X4} IID={IID:X4} IIE={IIE:X4} Z={currentRegisters.STS.Z}", Logger.LogLevel.INFO);
                    }
                    break;
                case AccumulatorTransferFromARegister.PIE:
                    this.TRR_PIE(val);
                    if (doLog)
                    {
                        Logger.Log($"Setting PIE=0x{PIE:X4} A={val:X4} IID={IID:X4} IIE={IIE:X4} Z={currentRegisters.STS.Z}", Logger.LogLevel.INFO);
                    }
                    break;
                // CCL is only logged; nothing is stored.
                case AccumulatorTransferFromARegister.CCL:
                    if (doLog)
                    {
                        Logger.Log($"Setting CCL= 0x{val:X4}", Logger.LogLevel.INFO);
                    }
                    break;
                case AccumulatorTransferFromARegister.LCIL:
                    LCIL = val;
                    break;
                case AccumulatorTransferFromARegister.UCIL:
                    UCIL = val;
                    break;
                case AccumulatorTransferFromARegister.ECCR:
                    SetECCR(val);
                    break;
                case AccumulatorTransferFromARegister.CS:
                    // Writes the control store word indexed by the current level's X.
                    this.WriteControlStore(currentRegisters.X, val);
                    if (Logger.IsLogEnabled(Logger.LogLevel.INFO))
                    {
                        Logger.Log($"Setting CS= 0x{val:X4} X={Numeric.Num2Str(currentRegisters.X, 4)}, #write={csWrites}", Logger.LogLevel.INFO);
                    }
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Returns what a TRA of register r reads, with 0 for unlisted numbers. The PGS, IIC and
        /// PEA cases change state while reading, so how often and in what order they are read
        /// matters.
        /// </summary>
        internal int doTRA(AccumulatorTransferToARegister r)
        {
            int result = 0;
            switch (r)
            {
                case AccumulatorTransferToARegister.PANS:
                    result = PANS;
                    break;
                case AccumulatorTransferToARegister.STS:
                    // With IONI set, PIL 3 and only Z set, the result is 0x8000 | 0x0300 | 0x08 =
                    // 0x8308.
                    result = this.ReadHiBits() | currentRegisters.STS.ReadBits();
                    break;
                case AccumulatorTransferToARegister.OPR:
                    result = OPR;
                    break;
                case AccumulatorTransferToARegister.PGS:
                    result = PGS;
                    // Returns the held value, then clears and unlocks it.
                    this.PGS_Locked = false;
                    this.PGS = 0;
                    break;
                case AccumulatorTransferToARegister.PVL:
                    // PVL goes into bits 3-6 and is ORed with a fixed pattern; PVL 2 gives 0x0010
                    // | 0xD782 = 0xD792.
                    result = ((this.PVL & 0x0F) << 3) | 0xD782;
                    break;
                case AccumulatorTransferToARegister.IIC:
                    result = this.TRA_IIC();
                    break;
                case AccumulatorTransferToARegister.PID:
                    result = this.TRA_PID();
                    break;
                case AccumulatorTransferToARegister.PIE:
                    result = TRA_PIE();
                    break;
                case AccumulatorTransferToARegister.CSR:
                    result = 12;
                    break;
                case AccumulatorTransferToARegister.ACTL:
                    // One bit for the current level, so PIL 5 gives 0x0020; the stored ACTL is not
                    // used.
                    result = ((ushort)(1 << PIL));
                    if (Logger.IsLogEnabled(Logger.LogLevel.INFO))
                    {
                        Logger.Log($"Fetching ACTL={result}, P={Numeric.Num2Str(currentRegisters.P, 4)} PIL={PIL} PVL={PVL} PIE=0x{PIE:X4}", Logger.LogLevel.INFO);
                    }
                    break;
                case AccumulatorTransferToARegister.ALD:
                    result = ALD;
                    break;
                case AccumulatorTransferToARegister.PES:
                    result = PES;
                    {
                        if (Logger.IsLogEnabled(Logger.LogLevel.INFO))
                        {
                            Logger.Log($"Reading PES={result:X2}", Logger.LogLevel.INFO);
                        }
                    }
                    break;
                case AccumulatorTransferToARegister.PGC:
                    // The level is taken from bits 3-6 of the current A.
                    int level = (currentRegisters.A >> 3) & 0x0f;
                    result = PCR[level];

                    // Bit 2 (on MMS1) and bit 15 are removed from the returned copy only;
                    // PCR[level] keeps its stored value.
                    if (mmsType == CpuND100.MMSType.MMS1 && (result & 0x04) != 0)
                    {
                        result = (ushort)(result & (~0x04));
                    }

                    // Clear the PCR Fault Bit after reading
                    result &= ~0x8000;

                    if (Logger.IsLogEnabled(Logger.LogLevel.INFO))
                    {
                        Logger.Log($"Fetching PCR on Level {level}, PCR = 0x{result:X2}", Logger.LogLevel.INFO);
                    }
                    break;
                case AccumulatorTransferToARegister.PEA:
                    result = PEA;
                    if (Logger.IsLogEnabled(Logger.LogLevel.INFO))
                    {
                        Logger.Log($"Reading PEA={result:X4}", Logger.LogLevel.INFO);
                    }
                    // Lets the next SetPEA and SetPES calls take effect again.
                    this.UnlockPEA();
                    this.UnlockPES();
                    break;
                case AccumulatorTransferToARegister.CS:
                    if (Logger.IsLogEnabled(Logger.LogLevel.INFO))
                    {
                        Logger.Log($"Reading CS X=" + Numeric.Num2Str(currentRegisters.X, 4), Logger.LogLevel.INFO);
                    }
                    result = ReadControlStore(currentRegisters.X);
                    break;
                default:
                    break;
            }

            return result;
        }

        /// <summary>
        /// Write to the control store.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="val"></param>
        private void WriteControlStore(int x, ushort val)
        {
            controlStore[x] = val;

            if (Logger.IsLogEnabled(Logger.LogLevel.INFO))
            {
                Logger.Log($"CS: X:{x:X4} V:{val:X4}", Logger.LogLevel.INFO);
            }

            csWrites++;

            AppendControlStoreToTxtFile(@"f:\nd100cs.txt", x, val);

        }

        /// <summary>
        /// Opens the file in append mode on each call and writes one line such as "A:0040CS:0013";
        /// any exception is logged and turns into false.
        /// </summary>
        public bool AppendControlStoreToTxtFile(string fileName, int address, ushort cs)
        {
            try
            {
                using (System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Append, System.IO.FileAccess.Write))
                {
                    using (System.IO.StreamWriter sr = new System.IO.StreamWriter(fs))
                    {
                        sr.Write("A:");
                        sr.Write(address.ToString("X4"));
                        sr.Write("CS:");
                        sr.Write(cs.ToString("X4"));
                        sr.WriteLine();
                    }
                }

                Emulated.Lib.Logger.Log("Saved Control Store to file " + fileName, Emulated.Lib.Logger.LogLevel.INFO);

                return true;
            }
            catch (Exception ex)
            {
                Emulated.Lib.Logger.Log("Error saving Control Store to file " + fileName + ": " + ex.Message, Emulated.Lib.Logger.LogLevel.INFO);
                return false;
            }
        }

        /// <summary>
        /// Writes all 65536 entries as 10-byte records: the address low byte then high byte,
        /// followed by the word as eight bytes low first, of which the top six are 0. An existing
        /// file is replaced.
        /// </summary>
        public bool SaveControlStoreToFile(string fileName)
        {
            try
            {
                using (System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Create))
                {
                    for (int i = 0; i < this.controlStore.Length; i++)
                    {

                        // Write the address and the cs value to the file

                        fs.WriteByte((byte)(i & 0xff));
                        fs.WriteByte((byte)((i >> 8) & 0xff));

                        ulong value = this.controlStore[i];

                        for (int j = 0; j < 8; j++)
                        {
                            byte b = (byte)(value & 0xff);
                            value = value >> 8;
                            fs.WriteByte(b);
                        }

                    }
                }

                Emulated.Lib.Logger.Log("Saved Control Store to file " + fileName, Emulated.Lib.Logger.LogLevel.INFO);

                return true;
            }
            catch (Exception ex)
            {
                Emulated.Lib.Logger.Log("Error saving Control Store to file " + fileName + ": " + ex.Message, Emulated.Lib.Logger.LogLevel.INFO);
                return false;
            }
        }

        /// <summary>
        /// Address 0x000F always reads a fixed value whatever was written, and 0x0040 reads a fixed
        /// value only while its stored word is 0. All other addresses return the stored word. Each
        /// read is counted and logged at FINEST.
        /// </summary>
        private ushort ReadControlStore(int x)
        {
            ushort value = 0;

            switch (x)
            {
                // Update bits for boot from SMD in control store
                case 0x000F:
                    value = 0x0031;
                    break;
                case 0x0040:
                    if (controlStore[x] == 0)
                    {
                        value = 0x0013;
                    }
                    else
                    {
                        value = controlStore[x];
                    }
                    break;
                default:
                    value = controlStore[x];
                    break;
            }

            csReads++;
            Emulated.Lib.Logger.Log($"Read ControlStore Position:0x{x:X8}: Value:0x{value:X4}", Emulated.Lib.Logger.LogLevel.FINEST);

            return value;
        }
    }
}
