using Emulated.HW.Common.CPU;
using Emulated.HW.MOS.CPU.MOS6502;
using System;
using System.IO;

namespace EmulatedMachines.Commodore.C64.ROMHooks
{
    public class FileIO
    {
        private Cpu6502 cpu;

        private byte kernal_logical_file_number = 0;
        private byte kernal_device_number = 0;
        private byte kernal_secondary_number = 0;
        private ushort kernal_filename = 0;
        private byte kernal_filename_len = 0;
        private FileStream[] kernal_files = new FileStream[0x100];
        private int[] kernal_files_next = new int[0x10];
        private byte kernal_status = 0;

        private enum Kernal_ST
        {
            KERN_ST_TIME_OUT_READ = 0x02,
            KERN_ST_EOF = 0x40
        }

        private enum FileError
        {
            KERN_ERR_NONE = 0,
            KERN_ERR_FILE_OPEN = 2,
            KERN_ERR_FILE_NOT_OPEN = 3,
            KERN_ERR_FILE_NOT_FOUND = 4,
            KERN_ERR_DEVICE_NOT_PRESENT = 5,
            KERN_ERR_NOT_INPUT_FILE = 6,
            KERN_ERR_NOT_OUTPUT_FILE = 7,
            KERN_ERR_MISSING_FILE_NAME = 8,
            KERN_ERR_ILLEGAL_DEVICE_NUMBER = 9,
            KERN_ERR_ILLEGAL_QUANTITY = 14
        }

        private const int EOF = -1;
        private string _FileName = null;
        private string _RootFileSystem = null;
        private bool _isBasicProgram = false;

        public FileIO(Cpu6502 Cpu, string rootFileSystem)
        {
            _RootFileSystem = rootFileSystem;
            if(_RootFileSystem.EndsWith(Path.DirectorySeparatorChar) == false)
            {
                _RootFileSystem += Path.DirectorySeparatorChar;
            }
            cpu = Cpu;
        }

        private string GetRootPath()
        {
            return $"{_RootFileSystem}{kernal_device_number}{Path.DirectorySeparatorChar}";
        }

        public MemoryHookInfo OPEN()
        {
            this.kernal_status = 0;


            this.cpu.regs.C = true;
            this.cpu.regs.A = 0x02;

            return MemoryHookInfo.ALLOW_FURTHER_PROCESSING;
        }

        public byte CLOSE()
        {
            if (kernal_files[kernal_logical_file_number] == null)
            {
                cpu.regs.C = true;
                cpu.regs.A = 0x03;
            }
            else
            {
                kernal_files[kernal_logical_file_number].Close();
                kernal_files[kernal_logical_file_number] = null;
                cpu.regs.C = false;
            }

            return 0x00; // ignored
        }
		/*

           Device         Number
           ---------- -----------
           Keyboard             0
           Cassette             1
           RS-232               2
           Screen               3
        */

        /*
            NAME: SAVE 
            This command is used to save a section of memory. 
            You must supply the starting address of the memory section in a location 
            in zero page, and load the Y and X registers with the low and high bytes of the
            ending address of the section plus 1. 
            The save command will save the section of memory and any portions. 
            If you do nOt want to save a particular portion, then yOU must program it separately. 
            Calls to this location have the exact same format as standard Commodore Kernal Saves.

        A = Address of Zero Page Register holding start address for save (Lo Byte, Hi Byte assumed).
        X = End of save address (Lo Byte).
        Y = End of save address (Hi Byte).
        */

        public MemoryHookInfo SAVE()
        {
            //https://sta.c64.org/cbm64mem.html
            this.cpu.Memory.WriteMemory(0xAE, this.cpu.regs.X); //Tape End Address (Lo)
            this.cpu.Memory.WriteMemory(0xAD, this.cpu.regs.Y); //Tape End Address (Hi)
            ushort endAddr = (ushort)(this.cpu.regs.X + (this.cpu.regs.Y << 8));
            byte temp, temp2;

            /* 0xC1-0xC2 I/O Start Address */

            temp = this.cpu.Memory.ReadMemory(
                this.cpu.regs.A); //The LO byte of a 2 byte memory location in Zero Page.
            this.cpu.Memory.WriteMemory(0xC1, temp); //I/O Start Address (Tape Begin Address) Low Byte
            temp2 = this.cpu.Memory.ReadMemory(
                (ushort)(this.cpu.regs.A + 1)); //The HI byte of a 2 byte memory location in Zero Page.
            this.cpu.Memory.WriteMemory(0xC2, temp2); //I/O Start Address (Tape Begin Address) High Byte

            ushort startAddr = (ushort)(temp + (temp2 << 8));

            if (this.kernal_device_number == 0x00 | this.kernal_device_number == 0x03)
            {
                cpu.regs.C = true;
                cpu.regs.A = 0x09; // ILLEGAL_DEVICE_NUMBER
                return MemoryHookInfo.SKIP_FURTHER_PROCESSING_AND_RETURN;
            }

            if (this.kernal_device_number == 0x01 | this.kernal_device_number == 0x02)
            {
                cpu.regs.C = true;
                cpu.regs.A = 0x09; // ILLEGAL_DEVICE_NUMBER	(for now)
                return MemoryHookInfo.SKIP_FURTHER_PROCESSING_AND_RETURN;
            }

            if (String.IsNullOrEmpty(this._FileName))
            {
                this._FileName = this.ReadFilenameFromMemory();
            }

            if (String.IsNullOrEmpty(this._FileName))
            {
                this.cpu.regs.C = true;
                cpu.regs.A = 0x04; // FILE_NOT_FOUND
                return MemoryHookInfo.SKIP_FURTHER_PROCESSING_AND_RETURN;
            }

            if (this._FileName.ToLower().EndsWith(".prg") == false)
            {
                this._FileName += ".prg";
            }

            // Folder parts of the name are dropped, so the file stays in the device folder.
            string fileName = $"{GetRootPath()}{Path.GetFileName(this._FileName)}";

            //Open the file.
            try
            {
                Directory.CreateDirectory(GetRootPath());
                using (var outStream = File.Create(fileName))
                {
                    //Write the starting address
                    outStream.WriteByte(LO(startAddr));
                    outStream.WriteByte(HI(startAddr));

                    // The end address is the first byte after the saved area.
                    while (startAddr < endAddr)
                    {
                        outStream.WriteByte(cpu.Memory.ReadMemory(startAddr));
                        startAddr++;
                    }

                    outStream.Close();
                }
            }
            catch
            {
                this.cpu.regs.C = true;
                cpu.regs.A = 0x04; // FILE_NOT_FOUND
                return MemoryHookInfo.SKIP_FURTHER_PROCESSING_AND_RETURN;
            }

            cpu.regs.C = false;
            return MemoryHookInfo.SKIP_FURTHER_PROCESSING_AND_RETURN;
        }


        /*
             NAME: LOAD
             This subroutine will work for either program or data files on disk, 
             tape or other input device. It will not work for the keyboard or screen.<br/>
             If you want to read information from an input device, 
             you must call the SETLFS and SETNAM Kernal subroutines before doing a LOAD. 
             A call to the LOAD subroutine is almost identical to one made to the standard Commodore Kernal LOAD subroutine. Location $BA (186) must contain a number other than 0,3 so that the system will know not to load from the keyboard or to the screen. $B9 must contain a 0 for a LOAD and 1 for VERIFY. COMMODORE 64 INTERNALS. PAGE 146<br/>
             The computer defaults to the X and Y values if the ML program specifies zero for the Secondary Address (SA).<br/>
             A ML program can get the File Name Length (FLN) from ZP Register $B7 (183) and the Address of the Start of File Name from ZP Registers $BB-$BC (187-188) rather than specifying them in the SETNAM subroutine. The computer looks at those values if SETNAM specifies a FLN of 0.
             
             Rather than rewrite and debug the tape loader routine most ML programmers will Evoke the normal Kernal LOAD.

        A = 0 For LOAD and 1 for VERIFY
        X = Low byte of the Starting Address, IF the Secondary Address (SA) is 0
        Y = High byte of the Starting Address, IF the Secondary Address (SA) is 0
        Carry = 0 indicates LOAD successful, whereas 1 indicates an error
        A = KERNAL error message if Carry = 1, uninvestigated if Carry = 0
        X & Y are Starting Address of the load
         * [$F4] OPEN A FILE FOR READING 		(DO NOT USE! USE LOAD)

        */
        public MemoryHookInfo LOAD()
        {
            //https://sta.c64.org/cbm64mem.html

            this.cpu.Memory.WriteMemory(0xc3, this.cpu.regs.X);
            this.cpu.Memory.WriteMemory(0xc4, this.cpu.regs.Y);

            if (String.IsNullOrEmpty(this._FileName))
            {
                this.cpu.regs.C = true;
                cpu.regs.A = 0x08; // FILENAME_IS_MISSING
                return MemoryHookInfo.SKIP_FURTHER_PROCESSING_AND_RETURN;
            }

            if (this.kernal_device_number == 0x00 | this.kernal_device_number == 0x03)
            {
                cpu.regs.C = true;
                cpu.regs.A = 0x09; // ILLEGAL_DEVICE_NUMBER
                return MemoryHookInfo.SKIP_FURTHER_PROCESSING_AND_RETURN;
            }

            if (this.cpu.regs.A != 0x00)
            {
                this.cpu.regs.C = true;
                this.cpu.regs.A = 0x04; //COMMAND CANNOT BE SENT TO THIS DRIVE #
                return MemoryHookInfo.SKIP_FURTHER_PROCESSING_AND_RETURN;
            }

            this._FileName = this.ReadFilenameFromMemory();

            if (this._FileName == "$")
            {
                return this.LoadDirectory();
            }

            // Folder parts of the name are dropped, so the file stays in the device folder.
            string fileName = $"{GetRootPath()}{Path.GetFileName(this._FileName)}";

            // Check if the file exists
            if (File.Exists(fileName) == false)
            {
                this.cpu.regs.C = true;
                this.cpu.regs.A = 0x04; //FILE NOT FOUND;
                return MemoryHookInfo.SKIP_FURTHER_PROCESSING_AND_RETURN;
            }

            // Read the file into a buffer
            byte[] fileBuffer = File.ReadAllBytes(fileName);

            // P00 file format is a PRG file with 26 bytes of ASCII header at the beginning
            if (Path.GetExtension(fileName).ToUpper() == ".P00")
            {
                var croppedFileBuffer = new byte[fileBuffer.Length - 26];

                Buffer.BlockCopy(fileBuffer, 26, croppedFileBuffer, 0, croppedFileBuffer.Length);

                fileBuffer = croppedFileBuffer;
            }

            if (fileBuffer.Length < 2)
            {
                this.cpu.regs.C = true;
                this.cpu.regs.A = 0x0E; //FILE MALFORMED;
                return MemoryHookInfo.SKIP_FURTHER_PROCESSING_AND_RETURN;
            }

            var programEnd = this.LoadByteToRAM(fileBuffer, fileBuffer.Length);

            cpu.regs.C = false;
            cpu.regs.X = LO(programEnd);
            cpu.regs.Y = HI(programEnd);
            cpu.regs.A = 0;

            return MemoryHookInfo.SKIP_FURTHER_PROCESSING_AND_RETURN;
        }


        public ushort LoadByteToRAM(byte[] data_buffer, int length)
        {
            // Get starting address from the file
            byte startingAddressLow = data_buffer[0];
            byte startingAddressHigh = data_buffer[1];

            cpu.Memory.WriteMemory(0xAE, startingAddressLow);
            cpu.Memory.WriteMemory(0xAF, startingAddressHigh);

            // if the high byte of the starting address is 0, load to starting address from X/Y registers
            this._isBasicProgram = false;

            if (startingAddressHigh == 0)
            {
                startingAddressLow = cpu.Memory.ReadMemory(0xc3); //XReg
                startingAddressHigh = cpu.Memory.ReadMemory(0xc4);//YReg
                this._isBasicProgram = true;
            }

            ushort StartingAddress = (ushort)((uint)startingAddressHigh << 8
                                           | (uint)startingAddressLow);

            ushort endOfProgramAddress = (ushort)(StartingAddress + (data_buffer.Length-2));
            ushort FileReadPointer = 2;

            for (ushort addr = StartingAddress; addr < endOfProgramAddress;)
            {
                cpu.Memory.WriteMemory(addr++, data_buffer[FileReadPointer++]);
            }

            // Set the end of program address
            cpu.Memory.WriteMemory(0xAE, LO(endOfProgramAddress));
            cpu.Memory.WriteMemory(0xAF, HI(endOfProgramAddress));

            return endOfProgramAddress;
        }

        // Utility methods
        private string ReadFilenameFromMemory()
        {
            string fileName = string.Empty;

            byte lengthOfFileName = this.cpu.Memory.ReadMemory(0xb7);
            byte lowStart = this.cpu.Memory.ReadMemory(0xbb);
            short startOfFileName = (short)((short)(this.cpu.Memory.ReadMemory(0xbc) << 8) | lowStart);

            if (lengthOfFileName > 0)
            {
                for (int index = 0; index < lengthOfFileName; index++)
                {
                    fileName += ((char)this.cpu.Memory.ReadMemory((ushort)(startOfFileName + index))).ToString();
                }
            }

            return fileName;
        }

        private MemoryHookInfo LoadDirectory()
        {
            cpu.regs.SetA(0x04);
            cpu.regs.C = true;
            return MemoryHookInfo.SKIP_FURTHER_PROCESSING_AND_RETURN;
        }

        public MemoryHookInfo SETLFS()
        {
            kernal_logical_file_number = this.cpu.regs.A;
            kernal_device_number = this.cpu.regs.X;
            kernal_secondary_number = this.cpu.regs.Y;

            return MemoryHookInfo.ALLOW_FURTHER_PROCESSING;
        }

        public MemoryHookInfo SETNAM()
        {
            kernal_filename = (ushort)(this.cpu.regs.X | (this.cpu.regs.Y << 8));
            kernal_filename_len = this.cpu.regs.A;

            SetKernalFileName(kernal_filename, kernal_filename_len);

            return MemoryHookInfo.ALLOW_FURTHER_PROCESSING;
        }

        private void SetKernalFileName(ushort kernal_filename, byte kernal_filename_len)
        {
            this._FileName = string.Empty;

            for (int i = 0; i < kernal_filename_len; i++)
            {
                byte b = cpu.Memory.ReadMemory((ushort)(kernal_filename + i));
                this._FileName += ((char)b).ToString();
            }
        }

        private byte LO(ushort value)
        {
            return (byte)value;
        }

        private byte HI(ushort value)
        {
            return (byte)(value >> 8);
        }
    }
}
