/*
 * Turns the RetroMachine value picked in the EMU menu into a new machine, handing every
 * constructor the same environment and configuration ID. Each call builds a fresh instance, so
 * nothing is shared between two calls. A value with no case is logged through Logger.Dbg and
 * yields null, which the caller must check before use.
 */
using Emulated.Lib;
using Emulated.Machines;
using EmulatedMachines.Commodore.Vic20;
using Emulated.Machines.Apple.Apple_I;
using Emulated.Machines.Commodore.CommodoreLCD;
using EmulatedMachines.AcornBBC;
using Emulated.Machines.RiscV.RV32I;
using Emulated.Machines.Intel.Generic8080;
using EmulatedMachines.DragonData.Dragon32;
using EmulatedMachines.Sinclair.ZXSpectrum;

namespace EmulatedMachines.Machine
{
    /// <summary>
    /// Creates the machine that the EMU menu picks.
    /// </summary>
    public static class MachineFactory
    {
        /// <summary>
        /// configID passes through unchanged; the constructors shown store it as
        /// MachineBase.ConfigID, and an empty string is their default.
        /// </summary>
        public static MachineBase CreateMachine(RetroMachine machine, MachineEnvironment env, string configID)
        {
            switch (machine)
            {
                case RetroMachine.Commodore64:
                    return new EmulatedMachines.Commodore.C64.C64Machine(env, configID);
                case RetroMachine.Commodore128:
                    return new EmulatedMachines.Commodore.C128.C128Machine(env, configID);
                case RetroMachine.Vic20:
                    return new Vic20Machine(env, configID);
                case RetroMachine.AppleI:
                    return new AppleIMachine(env, configID);
                // The Apple II enables console keyboard polling in its constructor, so keys typed
                // on the console reach it while Run loops.
                case RetroMachine.AppleII:
                    return new AppleIIMachine(env, configID);
                case RetroMachine.BBC:
                    return new BBCMachine(env, configID);
                case RetroMachine.CommodoreLCD:
                    return new CommodoreLCDMachine(env, configID);
                case RetroMachine.GenericRiscV:
                    return new GenericRiscV(env, configID);
                case RetroMachine.ND100:
                    return new Emulated.Machines.ND.ND100.ND100Machine(env, configID);
                case RetroMachine.Generic8086:
                    return new Emulated.Machines.Intel.Generic8086.Generic8086Machine(env, configID);
                case RetroMachine.PDP11:
                    return new Emulated.Machines.Digital.PDP11.PDP11Machine(env, configID);
                case RetroMachine.Generic8080:
                    return new Generic8080Machine(env, configID);
                case RetroMachine.VT100:
                    return new Emulated.Machines.Terminals.TerminalEmuMachine(env, configID);
                case RetroMachine.TDV2200:
                    return new Emulated.Machines.ND.TDV2200.TDV2200Machine(env, configID);
                // Both Dragon cases share one class: Dragon64Machine calls the protected Dragon32
                // constructor with the flag set, which gives DragonMemory its 64 KB and lets PIA1
                // PB2 switch the BASIC ROM.
                case RetroMachine.Dragon32:
                    return new Dragon32Machine(env, configID);
                case RetroMachine.Dragon64:
                    return new Dragon64Machine(env, configID);
                case RetroMachine.Spectrum48:
                    return new SpeccyMachine(env, configID);
                case RetroMachine.GenericZ80:
                    return new EmulatedMachines.CPM.GenericZ80.GenericZ80Machine(env, configID);
                case RetroMachine.Tiki100:
                    return new EmulatedMachines.CPM.Tiki100.Tiki100Machine(env, configID);
                // No exception is thrown here, so the null return is the only sign that no machine
                // was made.
                default:
                    Logger.Dbg($"Machine {machine} is not built yet");
                    return null;
            }
        }
    }
}
