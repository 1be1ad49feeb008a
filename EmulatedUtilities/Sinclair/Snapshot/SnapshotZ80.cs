/*
 * Loads .z80 ZX Spectrum snapshots into a CpuZ80. LoadToMemory reads the 30-byte version 1 header
 * into the registers and keeps the border, joystick and compression flags in fields. A nonzero PC
 * there means a version 1 file whose 48 KB of RAM follows the header, optionally compressed. A
 * zero PC means an extended header supplies the real PC and its own length; numbered 16 KB blocks
 * are then decoded into v2MemoryPages, and pages 8, 4 and 5 are copied to 0x4000, 0x8000 and
 * 0xC000. Saving returns false.
 */
using Emulated.HW.Zilog.CPU.Z80;
using Emulated.Lib;

namespace EmulatedUtilities.Sinclair.Snapshot
{
    internal class SnapshotZ80 : SnapshotBase
    {
        /// <summary>
        /// Decoded 48 KB image of a version 1 file, loaded at 0x4000.
        /// </summary>
        public byte[]? v1MemoryPage;
        /// <summary>
        /// Decoded 16 KB blocks indexed by their page number in the file. Pages 0 to 10 are kept,
        /// and pages absent from the file stay null.
        /// </summary>
        public byte[][]? v2MemoryPages;

        public ushort additionalHeaderBlockLength { get; private set; }
        SnapshotFormat format;
        JoystickType jtype;

        byte borderColour;
        bool basicSamRom;
        bool dataCompressed;

        public override bool LoadToMemory(CpuZ80 cpu, byte[] bytes, out string snapInformation)
        {
            format = SnapshotFormat.UNKNOWN;

            bool formatOK = false;

            cpu.Reset(true);

            if (!processV1Registers(cpu, bytes))
            {
                snapInformation = "Processing V1 header failed";
                return false;
            }

            // The version 1 header's PC is zero exactly when an extended header follows.
            if (cpu.regs.PC != 0)
            {
                format = SnapshotFormat.Z80v1;
                processV1MemoryPage(bytes, 30, 0xC000);
                loadMemoryPage(cpu, v1MemoryPage, 0x4000);

                snapInformation=this.GetSnapInfo();
                return true;
            }

            format = SnapshotFormat.Z80v2;

            if (!processV2Registers(cpu, bytes))
            {
                snapInformation = "Processing V2 header failed";
                return false;
            }

            // Blocks begin after the 30-byte header, the 2-byte length field and the extended
            // header, so a length of 23 puts the first block at offset 55.
            processV2MemoryBlocks(bytes, additionalHeaderBlockLength + 32);
            // Pages missing from the file are null and skipped by loadMemoryPage, leaving that
            // memory unwritten.
            loadMemoryPage(cpu, v2MemoryPages![4], 0x8000);
            loadMemoryPage(cpu, v2MemoryPages![5], 0xC000);
            loadMemoryPage(cpu, v2MemoryPages![8], 0x4000);

            snapInformation=this.GetSnapInfo();

            formatOK = true;
            return (formatOK);
        }

        public override bool SaveSnapshot(CpuZ80 Cpu, FileStream stream)
        {
            return false;
        }

        public string GetSnapInfo()
        {
            return ($"Loaded snapshot version {format.ToString()} BorderColour:{borderColour:X2}  BasicSamRom:{basicSamRom} DataCompressed:{dataCompressed} Joystick:{jtype}");
        }

        

        /// <summary>
        /// Requires at least 30 bytes. Registers appear in the file's order: A before F, C before
        /// B, and the alternate set starts with C' and B'.
        /// </summary>
        internal bool processV1Registers(CpuZ80 cpu, byte[] bytes)
        {
            if (bytes == null || bytes.Length < 30)
            {
                return (false);
            }

            Registers regs = cpu.regs;
            regs.A = bytes[0];
            regs.F = (Registers.Flags)bytes[1];
            regs.C = bytes[2];
            regs.B = bytes[3];
            regs.L = bytes[4];
            regs.H = bytes[5];

            regs.PC = (ushort)(bytes[6] | (bytes[7] << 8));
            regs.SP = (ushort)(bytes[8] | (bytes[9] << 8));
            regs.I = bytes[10];
            regs.R = bytes[11];

            // Byte 12 packs bit 7 of R in bit 0, the border colour in bits 1 to 3, the SamRom flag
            // in bit 4 and compression in bit 5, and 0xFF is read as 1. For example, 0x23 sets R
            // bit 7, border 1 and compression on.
            byte byte12 = bytes[12];

            if (byte12 == 0xff) { byte12 = 1; }

            if ((byte12 & 0x01) != 0)
            {
                regs.R |= 0x80;
            }
            else
            {
                regs.R &= (0x7F);
            }

            borderColour = (byte)((byte12 >> 1) & 7);
            basicSamRom = (byte12 & 0x10) == 0x10;
            dataCompressed = (byte12 & 0x20) == 0x20;

            regs.E = bytes[13];
            regs.D = bytes[14];
            regs.C1 = bytes[15];
            regs.B1 = bytes[16];
            regs.E1 = bytes[17];
            regs.D1 = bytes[18];
            regs.H1 = bytes[19];
            regs.L1 = bytes[20];


            regs.F1 = (Registers.Flags)bytes[21];
            regs.A1 = bytes[22];

            regs.IY = (ushort)(bytes[23] | (bytes[24] << 8));
            regs.IX = (ushort)(bytes[25] | (bytes[26] << 8));
            regs.IFF1 = bytes[27] != 0;
            regs.IFF2 = bytes[28] != 0;

            // Bits 0-1 give the interrupt mode and bits 6-7 the joystick type.
            byte byte29 = bytes[29];
            regs.InterruptMode = (InterruptMode)(byte29 & 3);

            jtype = (JoystickType)((byte29 >> 6) & 3);
            return (true);
        }

        /// <summary>
        /// Read memory block for version 1 file
        /// </summary>
        /// <param name="buffer">Buffer containing whole file</param>
        /// <param name="fileOffset">Offset within file</param>
        /// <param name="uncompressedSize">Uncompressed size of block</param>
        private void processV1MemoryPage(byte[] buffer, int fileOffset, int uncompressedSize)
        {
            // Uncompressed data shorter than the page fills only its start, so 1000 bytes after
            // the header leave the remaining 48152 bytes zero.
            v1MemoryPage = new byte[uncompressedSize];

            if (!dataCompressed)
            {
                int length = Math.Min(buffer.Length - fileOffset, uncompressedSize);
                if (length > 0)
                {
                    Array.Copy(buffer, fileOffset, v1MemoryPage, 0, length);
                }
            }
            else
            {
                // For version 1 the size only bounds the loop; decoding ends at the 00 ED ED 00
                // end marker.
                uncompressBlock(buffer, fileOffset, uncompressedSize, v1MemoryPage,true);
            }
        }


        /// <summary>
        /// Bytes 30-31 hold the extended header length and bytes 32-33 the real PC.
        /// </summary>
        internal bool processV2Registers(CpuZ80 cpu, byte[] bytes)
        {
            if (bytes.Length < 34)
            {
                return false;
            }

            additionalHeaderBlockLength = (ushort)(bytes[30] | (bytes[31] << 8));
            cpu.regs.PC = (ushort)(bytes[32] | (bytes[33] << 8));

            return true;
        }


        private void processV2MemoryBlocks(byte[] bytes, int memoryOffset)
        {
            v2MemoryPages = new byte[11][];

            // Each block needs a 3-byte header: a 16-bit little-endian compressed length, then a
            // page number.
            while (memoryOffset + 2 < bytes.Length)
            {
                int copmpressedBlockSize = bytes[memoryOffset] | (bytes[memoryOffset + 1] << 8);
                byte page = bytes[memoryOffset + 2];

                memoryOffset += 3;

                // Pages out of range are not decoded, but their data is still skipped.
                if (page < v2MemoryPages.Length)
                {
                    v2MemoryPages[page] = new byte[16384];
                    uncompressBlock(bytes, memoryOffset, copmpressedBlockSize, v2MemoryPages[page]);
                }

                // A length of 65535 marks an uncompressed block of exactly 16384 bytes.
                if (copmpressedBlockSize == 65535)
                {
                    memoryOffset += 16384;
                }
                else
                {
                    memoryOffset += copmpressedBlockSize;
                }
            }
        }

        /// <summary>
        /// Copies a page byte by byte from startAddress, and the address wraps within 16 bits.
        /// </summary>
        private void loadMemoryPage(CpuZ80 cpu, byte[] bytes, int startAddress)
        {
            if (bytes == null)
            {
                return;
            }

            for (int offset = 0; offset < bytes.Length; ++offset)
            {
                cpu.Memory.WriteMemory((ushort)(startAddress + offset), bytes[offset]);
            }
        }

        /// <summary>
        /// Uncompresses a ZX80 compatiable RLE compressed block
        /// </summary>
        private void uncompressBlock(byte[] buffer, int offset, int compressedBlockSize, byte[] page,bool v1format=false)
        {
            // Decodes ED ED count value runs: ED ED 05 AA writes five 0xAA bytes and consumes four
            // input bytes, while a lone ED followed by another byte is copied as is. Any
            // exception, such as reading past the buffer, is logged as a warning and leaves the
            // page partly filled.
            try
            {
                // An uncompressed block is copied as 16384 raw bytes.
                if (compressedBlockSize == 65535)
                {
                    Array.Copy(buffer, offset, page, 0, 16384);
                    return;
                }


                int destOffset = 0;

                while (compressedBlockSize > 0)
                {
                    if (v1format && (buffer.Length>=(offset+4)) && buffer[offset] == 0x00 && buffer[offset + 1] == 0xed && buffer[offset + 2] == 0xed && buffer[offset + 3] == 0x00)
                    {
                        return;
                    }

                    if (buffer[offset] != 0xED)
                    {
                        page[destOffset] = buffer[offset];
                        ++destOffset;
                        ++offset;
                        --compressedBlockSize;
                    }
                    else if (buffer.Length<=offset)
                    {
                        page[destOffset] = 0xED;
                            ++offset;
                            ++destOffset;
                            --compressedBlockSize;
                    }
                    else if (buffer[offset + 1] != 0xED)
                    {
                        page[destOffset] = 0xED;
                        ++offset;
                        ++destOffset;
                        --compressedBlockSize;
                    }
                    else
                    {
                        for (int i = buffer[offset + 2]; i > 0; --i)
                        {
                            page[destOffset] = buffer[offset + 3];
                            ++destOffset;
                        }

                        offset += 4;
                        compressedBlockSize -= 4;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log("Unexpeced excption in UncompressBlock: " + e.ToString(),Emulated.Lib.Logger.LogLevel.WARN);
            }
        }

    }
}
