/*
 * Runs the local ND-100 emulator in lockstep with a remote ND110 debugger and reports any register
 * differences. Each public operation first calls AutoNDConnect, which connects on first use and
 * tries again with a fresh ND110Client after a failed attempt. SyncRegsToRemote copies the local
 * registers to the remote. SyncStepCpu then advances both machines one instruction at a time,
 * passing along the local RTC interrupt bit, and after each step CheckRegisters compares the local
 * registers with the client's LastResponse. The remote memory read and write calls pass straight
 * through to the client and log what they did.
 */
using Emulated.Lib;
using Emulated.Debugger.GRPC.ND110;
using ND110RemoteDebugger.Common;
using Emulated.HW.ND.CPU.ND100;
using Emulated.Machines.ND.ND100;
using Emulated.HW;

namespace Emulated.Debugger
{
    public class UnitTestHelperND100
    {
        private ND110Client client;

        /// <summary>
        /// Set only by a successful NDConnect and never cleared by a later call failure, so a
        /// dropped connection is not retried.
        /// </summary>
        bool isConnected = false;

        public UnitTestHelperND100()
        {
            client = new ND110Client();
        }

        /// <summary>
        /// Builds a new client on every attempt, which drops the previous channel and LastResponse.
        /// </summary>
        internal void NDConnect()
        {
            isConnected = false;
            Console.WriteLine("Connecting to ND110 remote debugger...");
            client = new ND110Client();
            if (!client.Connect())
            {
                Console.WriteLine("");
                Console.WriteLine("Failed to connect!!");
            }
            else
            {
                Console.WriteLine("Connected!");
                isConnected = true;
            }
        }
        /// <summary>
        /// Makes at most one connection attempt per call when not yet connected.
        /// </summary>
        bool AutoNDConnect()
        {
            if (isConnected) 
            {
                return true;
            }
            if (!isConnected)
            {
                NDConnect();
            }
            if (!isConnected)
            {
                return false;
            }
            return true;
        }
        public void SyncRegsToRemote(CpuND100 cpu)
        {
            if (!AutoNDConnect()) return;

            // A failed sync is only logged; the caller is not told.
            if (!client.Sync(cpu.regs))
            {
                Console.WriteLine("SYNC failed");
            }
        }

        /// <summary>
        /// currentAddress is passed to Run and replaced by its return value each step; the loop
        /// stops at the first failing step, and i in the message is that step's zero-based index.
        /// </summary>
        public bool SyncStepCpu(ND100Machine machine, ushort currentAddress, ushort steps = 1)
        {
            if (!AutoNDConnect()) return false;

            bool isOk = true;
            bool rtcInterrupt = false;

            for (int i = 0; i < steps; i++)
            {
                var cpu = (CpuND100)machine.cpu;

                // Sampled before the local step so the remote gets the same interrupt state for
                // the same instruction.
                rtcInterrupt = ((ND100Memory)cpu.Memory).NDBus.interruptBits.BIT(13);
                if (rtcInterrupt)
                {
                    Console.WriteLine($"======> RTC IRQ");
                }

                // Runs the local machine with a count of 1 from currentAddress; its return value
                // becomes the start address for the next pass.
                currentAddress = (ushort)machine.Run(currentAddress, 1, false, false, -1, true);

                // Called after the local run so LastResponse holds the remote state after the same
                // instruction.
                if (!client.Step(1, rtcInterrupt))
                {
                    isOk = false;
                }
                // Runs even when Step failed; a null LastResponse then makes it return false.
                if (!CheckRegisters(cpu))    
                {
                    isOk = false;
                }
                if(!isOk)
                {
                    Console.WriteLine($"Failed to SyncStepCpu after {i} opcodes");
                    break;
                }
            }

            return isOk;
        }

        /// <summary>
        /// Checks P, D, B, L, A, T, X and then STS, logging every mismatch instead of stopping at
        /// the first, and returns false if any differ or no reply exists.
        /// </summary>
        public bool CheckRegisters(CpuND100 _cpu)
        {
            if (client.LastResponse == null) 
            {
                return false;
            }
            var isOk = true;
            if (_cpu.regs.currentRegisters.P != client.LastResponse.P)
            { 
                Console.WriteLine("P register differ: Local= " + _cpu.regs.currentRegisters.P.Num2Str(4) + "  Remote: " + client.LastResponse.P.Num2Str(4));
                isOk = false;
            }
            if (_cpu.regs.currentRegisters.D != client.LastResponse.D)
            {
                Console.WriteLine("D register differ: Local= " + _cpu.regs.currentRegisters.D.Num2Str(4) + "  Remote: " + client.LastResponse.D.Num2Str(4));
                isOk = false;
            }
            if (_cpu.regs.currentRegisters.B != client.LastResponse.B)
            {
                Console.WriteLine("B register differ: Local= " + _cpu.regs.currentRegisters.B.Num2Str(4) + "  Remote: " + client.LastResponse.B.Num2Str(4));
                isOk = false;

            }
            if (_cpu.regs.currentRegisters.L != client.LastResponse.L)
            {
                Console.WriteLine("L register differ: Local= " + _cpu.regs.currentRegisters.L.Num2Str(4) + "  Remote: " + client.LastResponse.L.Num2Str(4));
                isOk = false;
            }
            if (_cpu.regs.currentRegisters.A != client.LastResponse.A)
            {
                Console.WriteLine("A register differ: Local= " + _cpu.regs.currentRegisters.A.Num2Str(4) + "  Remote: " + client.LastResponse.A.Num2Str(4));
                isOk = false;

            }
            if (_cpu.regs.currentRegisters.T != client.LastResponse.T)
            {
                Console.WriteLine("T register differ: Local= " + _cpu.regs.currentRegisters.T.Num2Str(4) + "  Remote: " + client.LastResponse.T.Num2Str(4));
                isOk = false;

            }
            if (_cpu.regs.currentRegisters.X != client.LastResponse.X)
            {
                Console.WriteLine("X register differ: Local= " + _cpu.regs.currentRegisters.X.Num2Str(4) + "  Remote: " + client.LastResponse.X.Num2Str(4));
                isOk = false;

            }

            // Built the same way Sync builds it, so both sides compare the same bit layout.
            ushort localSts = (ushort)(_cpu.regs.ReadHiBits() | _cpu.regs.currentRegisters.STS.ReadBits());

            if (localSts != client.LastResponse.STS)
            {
                // XOR keeps only the differing bits; for example, local 0x0041 against remote
                // 0x0001 gives 0x0040, bit 6, which is reported as "C (Carry)". Bits above 7 have
                // no name and add nothing to the list.
                ushort diff = (ushort)(localSts ^ client.LastResponse.STS);
                string StsErr = "";
                if ((diff & (1 << 0)) != 0) StsErr += "P (PagingTableMode) ";
                if ((diff & (1 << 1)) != 0) StsErr += "G (FP RoundingMode) ";
                if ((diff & (1 << 2)) != 0) StsErr += "K (1 bit accumulator) ";
                if ((diff & (1 << 3)) != 0) StsErr += "Z (Error flag) ";
                if ((diff & (1 << 4)) != 0) StsErr += "Q (Dynamic overflow) ";
                if ((diff & (1 << 5)) != 0) StsErr += "O (Overflow) ";
                if ((diff & (1 << 6)) != 0) StsErr += "C (Carry) ";
                if ((diff & (1 << 7)) != 0) StsErr += "M (Multishift) ";
                Console.WriteLine($"STS register differ: Local= {localSts.Num2Str(4)} Remote: {client.LastResponse.STS.Num2Str(4)} Flags: {StsErr}");
                isOk = false;
            }
            return isOk;
        }
        public int ReadRemoteMemory(uint address, bool isApt, ushort pt, bool isPhysicalMemory)
        {
            // Returns -1 when not connected, while a failed remote read comes back as 0.
            if (!AutoNDConnect()) return -1;

            var value = client.ReadRemoteMemory((int)address, isApt, pt, isPhysicalMemory);

            Console.WriteLine($"Read Remote Memory [{address.Num2Str(4)}] => '{value.Num2Str(4)}'");

            return value;
        }
        public bool WriteRemoteMemory(uint address, ushort value, bool isApt, ushort pt, bool isPhysicalMemory)
        {
            if (!AutoNDConnect()) return false;

            var res = client.WriteRemoteMemory((int)address, value, isApt, pt, isPhysicalMemory);

            Console.WriteLine($"Wrote '{value.Num2Str(4)}' to Remote Memory [{address.Num2Str(4)}] => {res}");

            return res;
        }
    }
}
