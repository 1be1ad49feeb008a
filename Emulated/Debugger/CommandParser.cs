/*
 * Defines message contracts for a remote debugger service (stepping, syncing registers, and
 * reading and writing memory), plus a CommandParser that passes text commands to a DebugCommands
 * instance. ParseCommand runs one command, logs any exception instead of passing it on, and then
 * advances the network server's clock. TickDebugger advances that clock without running a command.
 * LoadBinaryFile and MemoryDump both go through machine.cpu.Memory, so machine must be assigned
 * before either is called. One field holds the source text, and AssembleAndLoadSource,
 * GetSourceCode and SetSourceCode all share it.
 */
namespace ND110RemoteDebugger.Common
{
    using System.Runtime.Serialization;
    using ProtoBuf.Grpc;
    using Emulated.HW;
    using Emulated.Lib;
    using EmulatedMachines.Machine;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// The DataMember Order values act as the serialized field numbers, so renumbering or reusing
    /// one breaks compatibility with peers built against the current layout.
    /// </summary>
    [DataContract]
    public class StepRequest
    {
        [DataMember(Order = 1)]
        public uint Steps { get; set; }
        [DataMember(Order = 2)]
        public bool RTCInterrupt { get; set; }
    }

    [DataContract]
    public class StepResponse
    {
        [DataMember(Order = 1)]
        public ushort D { get; set; }
        [DataMember(Order = 2)]
        public ushort P { get; set; }
        [DataMember(Order = 3)]
        public ushort B { get; set; }
        [DataMember(Order = 4)]
        public ushort L { get; set; }
        [DataMember(Order = 5)]
        public ushort A { get; set; }
        [DataMember(Order = 6)]
        public ushort T { get; set; }
        [DataMember(Order = 7)]
        public ushort X { get; set; }
        [DataMember(Order = 8)]
        public ushort STS { get; set; }
        /// <summary>
        /// Steps is a ushort here while StepRequest.Steps is a uint, so counts above 65535 cannot
        /// be carried back in the response.
        /// </summary>
        [DataMember(Order = 9)]
        public ushort Steps { get; set; }
    }

    [DataContract]
    public class SyncRequest
    {
        [DataMember(Order = 1)]
        public ushort D { get; set; }
        [DataMember(Order = 2)]
        public ushort P { get; set; }
        [DataMember(Order = 3)]
        public ushort B { get; set; }
        [DataMember(Order = 4)]
        public ushort L { get; set; }
        [DataMember(Order = 5)]
        public ushort A { get; set; }
        [DataMember(Order = 6)]
        public ushort T { get; set; }
        [DataMember(Order = 7)]
        public ushort X { get; set; }
        [DataMember(Order = 8)]
        public ushort STS { get; set; }
    }
    [DataContract]
    public class SyncResponse
    {
        [DataMember(Order = 1)]
        public ushort P { get; set; }
    }

    [DataContract]
    public class ReadMemRequest
    {
        [DataMember(Order = 1)]
        public int Address { get; set; }
        [DataMember(Order = 2)]
        public bool PhysicalMem { get; set; }
        [DataMember(Order = 3)]
        public ushort PageTable { get; set; }
        [DataMember(Order = 4)]
        public bool IsAPT { get; set; }
    }

    [DataContract]
    public class ReadMemResponse
    {
        /// <summary>
        /// A single 16-bit word, so each read request returns exactly one word at Address.
        /// </summary>
        [DataMember(Order = 1)]
        public ushort Data { get; set; }
    }

    [DataContract]
    public class WriteMemRequest
    {
        [DataMember(Order = 1)]
        public int Address { get; set; }
        [DataMember(Order = 2)]
        public ushort Value { get; set; }
        [DataMember(Order = 3)]
        public bool PhysicalMem { get; set; }
        [DataMember(Order = 4)]
        public ushort PageTable { get; set; }
        [DataMember(Order = 5)]
        public bool IsAPT { get; set; }
    }

    [DataContract]
    public class WriteMemResponse
    {
        /// <summary>
        /// This is a public field rather than a property, but DataMember applies to fields too, so
        /// it is still serialized as field 1.
        /// </summary>
        [DataMember(Order = 1)]
        public bool WriteSucceeded;
    }

}


namespace Emulated.Debugger
{
    using System.Collections.Generic;
    using System.IO;
    using Emulated.Lib;

    public class CommandParser
    {
        private string functional_test = @"D:\6502_functional_test.bin";
        private string extended_opcode_test = @"D:\Dev\Repos\GitHub\6502_65C02_functional_tests\bin_files\65C02_extended_opcodes_test.bin";
        private string basic_file = @"D:\Dev\Repos\Ixviro\RetroCore\6502Machine\ROMS\c64\c64-basic.rom";
        private string characterrom_file = @"D:\Dev\Repos\Ixviro\RetroCore\6502Machine\ROMS\c64\c64-chargen.rom";
        private string kernal_file = @"D:\Dev\Repos\Ixviro\RetroCore\6502Machine\ROMS\c64\c64-kernal.rom";
        private string org_basic_file = @"D:\Dev\Repos\Ixviro\RetroCore\6502Machine\roms\c64\basic.bin";
        private string org_characterrom_file = @"D:\Dev\Repos\Ixviro\RetroCore\6502Machine\roms\c64\characterrom.bin";
        private string org_kernal_file = @"DD:\Dev\Repos\Ixviro\RetroCore\6502Machine\roms\c64\kernal.bin";
        private string diag_c64_file = @"D:\Dev\Repos\Ixviro\RetroCore\6502Machine\ROMS\C64\Cartridge\c64_diag_rev4.1.1.bin";

        private string basic_vic20_file = @"D:\Dev\Repos\Ixviro\RetroCore\6502Machine\ROMS\vic20\basic.rom";
        private string characterrom_vic20_file = @"D:\Dev\Repos\Ixviro\RetroCore\6502Machine\ROMS\vic20\chargen.rom";
        private string kernal_vic20_file = @"D:\Dev\Repos\Ixviro\RetroCore\6502Machine\ROMS\vic20\kernal.rom";
        private string diag_vic20_file = @"D:\Dev\Repos\Ixviro\RetroCore\6502Machine\ROMS\Vic20\Cartridges\diag-vic20.bin";


        private string basic128_file = @"D:\Dev\Repos\Ixviro\RetroCore\6502Machine\Roms\C128Roms\basic-4000-lo-part.bin";
        private string basic128_file_high = @"D:\Dev\Repos\Ixviro\RetroCore\6502Machine\Roms\C128Roms\basic-8000-hi-part.bin";
        private string characterrom128_file = @"D:\Dev\Repos\Ixviro\RetroCore\6502Machine\Roms\C128Roms\characters.bin";
        private string kernal128_file = @"D:\Dev\Repos\Ixviro\RetroCore\6502Machine\Roms\C128Roms\kernal.bin";

        private string bbc_os_file = @"D:\Dev\Repos\Ixviro\RetroCore\EmulatedMachines\Roms\BBC\OS12.rom";
        private string bbc_basic_file = @"D:\Dev\Repos\Ixviro\RetroCore\EmulatedMachines\Roms\BBC\Basic2.rom";
        private string bbc_dfs_file = @"D:\Dev\Repos\Ixviro\RetroCore\EmulatedMachines\Roms\BBC\DFS-0.9.rom";

        /// <summary>
        /// LoadBinaryFile and MemoryDump dereference this without a null check, so it must be set
        /// before they run.
        /// </summary>
        public EmulatedMachines.Machine.MachineBase machine;
        public uint currentAddress = 0;
        public uint currentMemAddress = 0;
        private string lastCommand = "";
        private bool setLastCommand = false;

        private DebugCommands debugCommands;

        /// <summary>
        /// Hands this parser to InitializeCommands, so the command set is built once per parser;
        /// enableSimHDebugger is passed through unchanged.
        /// </summary>
        public CommandParser(bool enableSimHDebugger = false)
        {
            debugCommands = new DebugCommands();
            debugCommands.InitializeCommands(this, enableSimHDebugger);
        }

        public void ParseCommand(string inputCommand)
        {
            // This is cleared before every command, so a flag left set by the previous command
            // does not carry over.
            setLastCommand = false;
            try
            {
                debugCommands.ExecuteCommand(inputCommand);
            }
            catch (System.Exception e) 
            {
                Logger.Dbg("ParseCommand failed: " + e.ToString(), Logger.LogLevel.ERROR);
            }

            // This sits after the try/catch, so the network server is ticked whether the command
            // succeeded or threw.
            debugCommands.NetworkServerClockTick();
        }

        public void TickDebugger()
        {
            debugCommands.NetworkServerClockTick();
        }

        public List<string> GetCommands()
        {
            return debugCommands.GetAllCommands();
        }

        public byte[] AssembleAndLoadSource(string currentFileName)
        {
            // This replaces the stored text but, unlike SetSourceCode, leaves SourceFileHash
            // unchanged; ReadAllText throws if the file is missing.
            sourceCode = System.IO.File.ReadAllText(currentFileName);
            return AssembleSourceCode();
        }

        public int LoadBinaryFile(string fileName, ushort loadAddress)
        {
            // A missing file returns 0, the same as an empty file, so callers cannot tell the two
            // apart by the result.
            if (!File.Exists(fileName))
                return 0;
            byte[] fileContent = File.ReadAllBytes(fileName);
            for (int i = 0; i < fileContent.Length; i++)
            {
                // The address is cast to ushort, so writes wrap within 64K: loading 4 bytes at
                // 0xFFFE writes 0xFFFE, 0xFFFF, 0x0000 and 0x0001.
                machine.cpu.Memory.WriteMemory((ushort)(loadAddress + i), fileContent[i]);
            }
            return fileContent.Length;  // Return resulting file size
        }

        public System.IO.Stream MemoryDump(uint start, uint length)
        {
            // The sum is computed in uint; if it overflows, stop lands below start and nothing is
            // written, e.g. start 0xFFFFFFF0 with length 0x20 gives stop 0x10.
            uint stop = start + length;
            var ms = new MemoryStream();
            for (uint addr = start; addr < stop; addr++)
            {
                ms.WriteByte(machine.cpu.Memory.ReadMemory(addr));
            }
            // The stream is returned with its position after the last written byte, so readers
            // must seek to 0 before reading.
            return ms;
        }


        public byte[] AssembleSourceCode(bool loadBinaryToMemory = false)
        {
            return null;
        }

        public string GetSourceCode()
        {
            return sourceCode;
        }

        public void SetSourceCode(string src)
        {
            sourceCode = src;
            // string.GetHashCode is not guaranteed stable across processes, so this hash is only
            // meaningful within one run; a null src throws here after sourceCode has already been
            // replaced.
            SourceFileHash = sourceCode.GetHashCode();
        }
        public int SourceFileHash
        {
            get;
            set;
        }

        /// <summary>
        /// This starts empty rather than null, so GetSourceCode returns an empty string before any
        /// source is set.
        /// </summary>
        private string sourceCode = string.Empty;

    }
}
