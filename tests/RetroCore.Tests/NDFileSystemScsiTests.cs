/*
 * Checks the ND file system reader and the SCSI devices, partly through RetroCoreRunner scripts
 * and partly by driving the library classes directly. SintranImage builds a small disk image in
 * memory whose data pages hold a per-page byte pattern. FileBytes rebuilds the bytes a file should
 * read back from a list of pages, so exported or read files can be compared byte for byte. The
 * SCSI tests put an Initiator on an NCR 5380 and let it run whole commands against a SCSIHDD on
 * the same SCSIBus.
 */
using System.Buffers.Binary;
using System.Text;
using Emulated.HW.Common.IO;
using Emulated.HW.Common.Memory;
using Emulated.HW.Common.SCSI;
using Emulated.HW.Memory;
using Emulated.HW.NCR.SCSI.NCR5380;
using Emulated.HW.NCR.SCSI.NCR5386;
using Emulated.Utilities.ND.FileSystem;

namespace RetroCore.Tests
{
    /// <summary>
    /// The ND file system and SCSI jobs from the prompt (DIR, DUMP, the ND-100 booting through the
    /// SCSI disk, the ND 3201's Z80 reading a block through its NCR 5380), then the SCSI target's
    /// command decoding on the bus and the file system's block pointers.
    /// </summary>
    public class NDFileSystemScsiTests
    {
        /// <summary>
        /// Page size in bytes; image page n starts at byte n * P.
        /// </summary>
        const int P = 2048;
        /// <summary>
        /// Flags in the top two bits of a 32-bit page pointer. IDX marks an index page, SUB a
        /// subindex page, and a pointer with neither is the first of contiguous pages.
        /// </summary>
        const uint IDX = 1u << 30, SUB = 2u << 30;

        /// <summary>
        /// Byte i of data page b. The cast wraps, so page 15 gives (240 + i) modulo 256.
        /// </summary>
        static byte Pattern(int block, int i) => (byte)(block * 16 + i);

        /// <summary>
        /// A 154-page SINTRAN III image: master block in page 0, bit file 1, user file index 2 with
        /// users SYSTEM and TEST in 3, object file index 4 with objects in 5. HELLO:SYMB is indexed
        /// (index 6: blocks 7, a hole, 8), CONT:DATA contiguous from 10, BIG:DATA subindexed (12 -> 13
        /// -> 14, 15). Data block b holds b*16+i.
        /// </summary>
        static byte[] SintranImage()
        {
            // The helpers write big-endian values or ASCII text at byte offset o of page b.
            byte[] img = new byte[154 * P];
            void W32(int b, int o, uint v) => BinaryPrimitives.WriteUInt32BigEndian(img.AsSpan(b * P + o), v);
            void W16(int b, int o, int v) => BinaryPrimitives.WriteUInt16BigEndian(img.AsSpan(b * P + o), (ushort)v);
            void S(int b, int o, string t) => Encoding.ASCII.GetBytes(t).CopyTo(img, b * P + o);

            // Master block: the pack name ends with an apostrophe. After it come pointers to the
            // object file index (page 4), the user file index (page 2) and the bit file (page 1).
            S(0, 2016, "PACK-ONE'"); W32(0, 2032, IDX | 4); W32(0, 2036, IDX | 2); W32(0, 2040, 1); W32(0, 2044, 100);
            // The first 16 bits of the bit file are set, which DIR is expected to report as 16
            // used pages.
            W16(1, 0, 0xFFFF);
            W32(2, 0, 3);
            string[] users = { "SYSTEM", "TEST" };
            for (int u = 0; u < 2; u++)
            {
                // User entries are 64 bytes: a 0x81 flag byte, the name from offset 2, the value
                // 20 at offset 28 that DIR lists as reserved, and the user index at offset 37.
                img[3 * P + u * 64] = 0x81; S(3, u * 64 + 2, users[u] + "'"); W32(3, u * 64 + 28, 20); img[3 * P + u * 64 + 37] = (byte)u;
            }
            W32(4, 0, 5);
            uint date = (37u << 26) | (5u << 22) | (17u << 17);
            void Obj(int e, string name, string type, int fileType, int user, int size, uint ptr)
            {
                int o = e * 64;
                // Object entries are 64 bytes. Offset 52 holds pages rounded up, so 5000 bytes
                // take 3 pages. Offset 56 holds the last byte index (4999). Offset 34 holds the
                // owner in the high byte and the entry number in the low byte.
                W16(5, o, 0x8000); S(5, o + 2, name + "'"); S(5, o + 18, type); W16(5, o + 28, fileType); W16(5, o + 34, (user << 8) | e);
                W32(5, o + 40, date); W32(5, o + 52, (uint)(size + P - 1) / P); W32(5, o + 56, (uint)size - 1); W32(5, o + 60, ptr);
            }
            Obj(0, "HELLO", "SYMB", 8, 1, 5000, IDX | 6);
            Obj(1, "CONT", "DATA", 16, 1, 3000, 10);
            Obj(2, "BIG", "DATA", 8, 0, 3000, SUB | 12);
            // Index page 6 has entries at bytes 0 and 8, with the 4-byte slot between them left 0.
            // The file's second page is therefore a hole that reads as zeros.
            W32(6, 0, 7); W32(6, 8, 8);
            // Subindex page 12 points to index page 13, which lists data pages 14 and 15.
            W32(12, 0, IDX | 13); W32(13, 0, 14); W32(13, 4, 15);
            foreach (int b in new[] { 7, 8, 10, 11, 14, 15 })
                for (int i = 0; i < P; i++)
                    img[b * P + i] = Pattern(b, i);
            return img;
        }

        /// <summary>
        /// A page number of 0 yields a page of zeros for a hole, and Take trims to the file size.
        /// For example, (5000, 7, 0, 8) gives 2048 bytes of page 7, 2048 zeros and 904 bytes of
        /// page 8.
        /// </summary>
        static byte[] FileBytes(int size, params int[] blocks) =>
            blocks.SelectMany(b => Enumerable.Range(0, P).Select(i => b == 0 ? (byte)0 : Pattern(b, i))).Take(size).ToArray();

        [Fact]
        public void DirListsTheImageAndExportsAFileBesideTheProgram()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("nd.img", SintranImage());
            // DIR with a file name is expected to export it into an E folder beside the test
            // binaries, not into rc.Folder, so the test deletes it itself.
            string exported = Path.Combine(AppContext.BaseDirectory, "E", "HELLO:SYMB");

            string output = rc.Run("ND100\nDIR nd.img\nDIR nd.img HELLO:SYMB\nQ\n");

            Assert.Contains("Directory name            : PACK-ONE", output);
            Assert.Contains("Bitfile reports used pages: 16", output);
            Assert.Contains("    1 TEST             reserved     20", output);
            Assert.Contains("(TEST)HELLO:SYMB", output);
            Assert.Contains("(SYSTEM)BIG:DATA", output);
            Assert.Contains("Exported 5000 bytes!", output);
            Assert.Equal(FileBytes(5000, 7, 0, 8), File.ReadAllBytes(exported));
            File.Delete(exported);
        }

        [Fact]
        public void DumpWritesTheNdDumpScript()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("prog.bin", new byte[] { 0x12, 0x34, 0xFF, 0xFF, 0x07 });

            rc.Run("ND100\nDUMP prog.bin prog.dump\nQ\n");

            // 0x1234 appears as octal 011064 and 0xFFFF as 177777. The '.' in the file name
            // becomes ':' in the @DUMP line.
            Assert.Equal("MEMORY 0 5\r\nLOOK MEMORY 0/11064\r\n177777\r\n.\r\n\r\n@DUMP \"prog:bin\" 0 1",
                File.ReadAllText(Path.Combine(rc.Folder, "prog.dump")));
        }

        [Fact]
        public void Nd100ScsiConfigBootsThroughTheScsiDisk()
        {
            using var rc = new RetroCoreRunner();
            int O(string s) => Convert.ToInt32(s, 8);
            // The same print loop as ND100Tests.Printer, built inline: SAA c and IOX 0305 per
            // character, then WAIT.
            var words = "SCSI\r\n".SelectMany(c => new[] { O("170400") | c, O("164305") }).Append(O("151000"));
            byte[] image = new byte[8192];
            words.SelectMany(w => new[] { (byte)(w >> 8), (byte)w }).ToArray().CopyTo(image, 0);
            rc.WriteFile("scsi0.img", image);

            string output = rc.Run("ND100 ND100-SCSI\nBoot SCSI\nQ\n");

            Assert.Contains("Attaching scsi0.img to SCSI Bus 1. TW2=0x00 unit 0", output);
            Assert.Contains("Booting from SCSI Bus 1. TW2=0x00 unit 0\nSCSI\r\n", output);
        }

        /// <summary>
        /// Z80 at 8000: select id 0 through the NCR 5380 (ports 0-7), send READ(6) of block 1 byte
        /// by byte, read the 512 data bytes to 9000, then status and message to 9200, HALT.
        /// </summary>
        static readonly string Z80ReadBlock1 =
            "3e81d3003e01d3013e05d301db04e6402" + "8faafd3013e02d30321" + "7f800606cd66807e23d3003e11d301cd6d80afd30110ed" +
            "3e01d30321009011" + "0002cd6680db007723cd74801b7ab320f13e03d303cd6680db007723cd74803e07d303cd6680db0077cd748076" +
            "db04e62028fac9db04e62020fac93e10d301cd6d80afd301c9" + "080000010100";

        [Fact]
        public void Nd3201Z80ProgramReadsABlockThroughTheNcr5380()
        {
            using var rc = new RetroCoreRunner();
            // The hex text becomes raw bytes loaded at 0x8000.
            rc.WriteFile("scsi.bin", Convert.FromHexString(Z80ReadBlock1));
            byte[] disk = new byte[4096];
            for (int i = 0; i < 512; i++)
                disk[512 + i] = (byte)(i * 7 + 3);
            rc.WriteFile("disk.img", disk);

            string output = rc.Run("ND3201\nAttach SCSI disk.img\nLOAD scsi.bin 0x8000\nRun 0x8000\nM 0x9000 8\nM 0x91F8 10\nQ\n");

            Assert.Contains("Initialized machine ND 3201 SCSI Controller", output);
            Assert.Contains("[9000] 03 0A 11 18 1F 26 2D 34", output);
            Assert.Contains("[91F8] CB D2 D9 E0 E7 EE F5 FC 00 00", output);
        }

        /// <summary>
        /// An initiator on the NCR 5380 (programmed I/O): select id 0, send the command, move the
        /// data, and return status and the data read.
        /// </summary>
        sealed class Initiator
        {
            /// <summary>
            /// The initiator chip and any target built on this bus share it; the caller attaches
            /// the SCSIHDD.
            /// </summary>
            public readonly SCSIBus Bus = new SCSIBus();
            readonly NCR5380SCSI ncr;
            public Initiator() { ncr = new NCR5380SCSI(Bus); ncr.DeviceReset(); }

            /// <summary>
            /// Register 4 is the current bus status: bit 0x20 is REQ, and bits 2-4 (MSG, C/D, I/O)
            /// form the phase number.
            /// </summary>
            bool Req => (ncr.ReadRegister(4) & 0x20) != 0;
            int Phase => (ncr.ReadRegister(4) >> 2) & 7;

            public (byte status, List<byte> data) Command(byte[] cdb, byte[] dataOut = null)
            {
                // Selection clears the target command register and places IDs 7 and 0 (0x81) on
                // the data bus. It then asserts the data bus, then SEL as well, and the target
                // must answer with BSY.
                ncr.WriteRegister(3, 0); ncr.WriteRegister(0, 0x81); ncr.WriteRegister(1, 0x01); ncr.WriteRegister(1, 0x05);
                Assert.True((ncr.ReadRegister(4) & 0x40) != 0, "target busy after selection");
                // Releasing SEL and the data bus ends selection.
                ncr.WriteRegister(1, 0x00);
                var data = new List<byte>();
                int outIndex = 0, cdbIndex = 0;
                byte status = 0xFF;
                // One REQ/ACK handshake per byte, until the target stops requesting after its
                // message and leaves the bus.
                while (Req)
                {
                    int phase = Phase;
                    ncr.WriteRegister(3, (byte)phase); // TCR phase bits match the bus
                    // Phases with I/O clear (data out 0, command 2, message out 6) are driven by
                    // the initiator; odd phases are read from the target.
                    if ((phase & 1) == 0)
                    {
                        ncr.WriteRegister(0, phase == 2 ? cdb[cdbIndex++] : dataOut[outIndex++]);
                        // 0x11 asserts ACK together with the data bus.
                        ncr.WriteRegister(1, 0x11);
                    }
                    else
                    {
                        byte b = ncr.ReadRegister(0);
                        if (phase == 1) data.Add(b);
                        // Message-in bytes (phase 7) are read and dropped.
                        if (phase == 3) status = b;
                        ncr.WriteRegister(1, 0x10);
                    }
                    // The target must drop REQ while ACK is held, before ACK is released.
                    Assert.False(Req);
                    ncr.WriteRegister(1, 0x00);
                }
                Assert.Equal(0, ncr.ReadRegister(4) & 0x40); // bus free
                return (status, data);
            }
        }

        [Fact]
        public void ScsiDiskDecodesTheCommandsOnTheBus()
        {
            var init = new Initiator();
            // ID 0 matches the target bit the Initiator selects.
            var hdd = new SCSIHDD(init.Bus, 0);

            // Status 2 is CHECK CONDITION. The sense data then reports key 02 with ASC 0x3A.
            Assert.Equal(2, init.Command(new byte[] { 0x00, 0, 0, 0, 0, 0 }).status); // TEST UNIT READY, no image
            var sense = init.Command(new byte[] { 0x03, 0, 0, 0, 18, 0 }).data;
            Assert.Equal(new byte[] { 0x02, 0x3A }, new[] { sense[2], sense[12] }); // NOT READY, MEDIUM NOT PRESENT

            var image = new IODevice(Endian.BigEndian);
            // The image holds 8 blocks of 512 bytes.
            image.AttachFile("disk", true, false, new byte[8 * 512]);
            hdd.Image = image;
            Assert.Equal(0, init.Command(new byte[] { 0x00, 0, 0, 0, 0, 0 }).status);

            var inquiry = init.Command(new byte[] { 0x12, 0, 0, 0, 36, 0 }).data;
            Assert.Equal(36, inquiry.Count);
            Assert.Equal(0, inquiry[0]); // direct-access device
            // READ CAPACITY returns the last block address 7 and a block length of 512 (0x200),
            // both big-endian.
            Assert.Equal(new byte[] { 0, 0, 0, 7, 0, 0, 2, 0 }, init.Command(new byte[] { 0x25, 0, 0, 0, 0, 0, 0, 0, 0, 0 }).data);
            // MODE SENSE(6) returns data length 11, a block descriptor length of 8, then 8 blocks
            // of 512 bytes.
            Assert.Equal(new byte[] { 11, 0, 0, 8, 0, 0, 0, 8, 0, 0, 2, 0 }, init.Command(new byte[] { 0x1A, 0, 0, 0, 12, 0 }).data);

            // WRITE(10) two blocks at 5, read them back with READ(6) and READ(10).
            byte[] written = Enumerable.Range(0, 1024).Select(i => (byte)(i ^ 0x5A)).ToArray();
            Assert.Equal(0, init.Command(new byte[] { 0x2A, 0, 0, 0, 0, 5, 0, 0, 2, 0 }, written).status);
            // READ(6) of one block at 6 returns the second half of what was written at 5-6.
            Assert.Equal(written.Skip(512), init.Command(new byte[] { 0x08, 0, 0, 6, 1, 0 }).data);
            Assert.Equal(written, init.Command(new byte[] { 0x28, 0, 0, 0, 0, 5, 0, 0, 2, 0 }).data);

            // Out of range and unknown commands end in CHECK CONDITION with ILLEGAL REQUEST.
            Assert.Equal(2, init.Command(new byte[] { 0x08, 0, 0, 7, 2, 0 }).status);
            // The sense taken right after READ(6) of blocks 7-8, which runs past the last block 7,
            // reports ILLEGAL REQUEST (key 05) with ASC 0x21.
            sense = init.Command(new byte[] { 0x03, 0, 0, 0, 18, 0 }).data;
            Assert.Equal(new byte[] { 0x05, 0x21 }, new[] { sense[2], sense[12] });
            // Opcode 0xC1 is not handled, and the following sense is expected to carry ASC 0x20.
            Assert.Equal(2, init.Command(new byte[] { 0xC1, 0, 0, 0, 0, 0 }).status);
            Assert.Equal(0x20, init.Command(new byte[] { 0x03, 0, 0, 0, 18, 0 }).data[12]);
        }

        [Fact]
        public void Ncr5386MessageAcceptedReleasesAckAndRaisesNoAtn()
        {
            var bus = new SCSIBus();
            var chip = new NCR5386SCSI(bus, 7);    // bus slot 0
            chip.Write(5, 7);                       // its own SCSI ID, which names no bus slot
            chip.Write(1, 0x09);                    // Select without ATN, run by the timer
            // 101 clocks let the timer-driven selection advance before the message step.
            for (int i = 0; i <= 100; i++)
                chip.Clock();
            bus.ControlWrite(0, SCSIControl.S_ACK, SCSIControl.S_ACK);  // ACK held on a message byte
            chip.Write(1, 0x04);                    // Message Accepted
            // Afterwards only SEL is expected among SEL, ACK and ATN: ACK is released and ATN is
            // not raised.
            Assert.Equal(SCSIControl.S_SEL, (SCSIControl)bus.ControlRead() & (SCSIControl.S_SEL | SCSIControl.S_ACK | SCSIControl.S_ATN));
        }

        [Fact]
        public void FilesFollowContiguousIndexedAndSubindexedBlockPointers()
        {
            // A unique temp file per run, deleted in finally even if an assertion fails.
            string path = Path.Combine(Path.GetTempPath(), $"ndfs-{Guid.NewGuid()}.img");
            File.WriteAllBytes(path, SintranImage());
            try
            {
                using var fs = new NordFileSystem();
                Assert.Equal(FileBytes(3000, 10, 11), ReadAll(fs.ReadNordFile(path, "CONT:DATA")));
                // Names are expected to match without regard to case and with '.' in place of ':',
                // and a bare "BIG" is expected to find BIG:DATA.
                Assert.Equal(FileBytes(5000, 7, 0, 8), ReadAll(fs.ReadNordFile(path, "hello.symb")));
                Assert.Equal(FileBytes(3000, 14, 15), ReadAll(fs.ReadNordFile(path, "BIG")));
                // An unknown name is expected to give null rather than throw.
                Assert.Null(fs.ReadNordFile(path, "NONE:DATA"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// The returned stream must be a MemoryStream; the cast throws otherwise.
        /// </summary>
        static byte[] ReadAll(Stream s) => ((MemoryStream)s).ToArray();
    }
}
