/*
 * Emulates a shared SCSI bus and a disk target on it. Each device registered with SCSIBus drives
 * its own data byte and control lines, and the bus value every device sees is the OR of all
 * contributions, as on wired-OR lines. When a ControlWrite changes the combined lines, every other
 * device whose wait mask covers a changed line gets scsi_ctrl_changed, which is how SCSIHDD
 * follows the initiator with an empty Clock. SCSIHDD walks the target phases, answers each ACK
 * edge of the REQ/ACK handshake, and runs commands against its IODevice image in 512-byte blocks.
 */
using Emulated.HW.Common.IO;
using Emulated.Lib;

namespace Emulated.HW.Common.SCSI
{
    public class SCSIBus
    {
        // SCSI device
        private const int MAX_DEVICES = 16;
        /// <summary>
        /// Indexed by refid, the slot number that AddDevice returns; only the first devCnt slots
        /// are used.
        /// </summary>
        private deviceData[] devices = new deviceData[MAX_DEVICES];
        private int devCnt = 0;
        // SCSI bus contents
        private byte data = 0;
        private SCSIControl ctrl = 0;
        /// <summary>
        /// Log labels chosen by the low three bits of the combined control lines.
        /// </summary>
        private string[] phase =
        {
            "dout", "din ", "cmd ", "stat", "4   ", "5   ", "mout", "min "
        };

        public void Clock()
        {
            for (int i = 0; i < devCnt; i++)
            {
                if (devices[i].dev != null)
                {
                    devices[i].dev.Clock();
                }
            }
        }

        // add SCSI device
        public int AddDevice(SCSIDevice dev)
        {
            // Slots are handed out in order and never reused, so the 17th call returns -1. Each
            // new device starts with ctrl set to S_PHASE_DATA_OUT and data 0.
            if (devCnt < MAX_DEVICES)
            {
                int refid = devCnt;
                deviceData d = new deviceData();
                d.dev = dev;
                d.ctrl = SCSIControl.S_PHASE_DATA_OUT;
                d.data = 0;
                devices[devCnt] = d;
                devCnt++;
                return refid;
            }
            return -1;
        }

        // get control lines from SCSI bus
        internal uint ControlRead()
        {
            // Returns the OR of all devices' lines as rebuilt by the last regen_ctrl.
            return (uint)ctrl;
        }

        // wait for control lines (blocking)
        internal void ControlWait(int scsi_refid, SCSIControl lines, SCSIControl mask)
        {
            if (scsi_refid >= 0 && scsi_refid < MAX_DEVICES)
            {
                deviceData d = devices[scsi_refid];
                if (d != null)
                {
                    SCSIControl old = d.wait_ctrl;
                    // Sets which lines should wake this device, and only bits in mask change. For
                    // example, waiting on S_ALL makes any line change call it back.
                    d.wait_ctrl = ((old & (~mask)) | (lines & mask));
                }
            }
        }

        // write control lines over SCSI bus
        internal void ControlWrite(int scsi_refid, SCSIControl lines, SCSIControl mask)
        {
            if (scsi_refid >= 0 && scsi_refid < MAX_DEVICES)
            {
                deviceData d = devices[scsi_refid];
                if (d != null)
                {
                    SCSIControl old = d.ctrl;
                    d.ctrl = ((old & (~mask)) | (lines & mask));
                }
                // The combined lines are rebuilt after each write, and listeners are told only
                // about a change in the combined value.
                regen_ctrl(scsi_refid);
            }
        }

        // get data from SCSI bus
        internal byte DataRead()
        {
            return data;
        }

        // write data to SCSI bus
        internal void DataWrite(int scsi_refid, byte data)
        {
            if (scsi_refid >= 0 && scsi_refid < MAX_DEVICES)
            {
                deviceData d = devices[scsi_refid];
                if (d != null)
                {
                    d.data = data;
                    // Unlike the control path, a data change notifies no one; devices read the
                    // data when a control change wakes them.
                    regen_data();
                }
            }
        }

        // regenerate data (integrate all devices)
        internal void regen_data()
        {
            // OR of all data bytes: 0x80 from one device and 0x08 from another read as 0x88.
            data = 0;
            for (int i = 0; i < devCnt; i++)
            {
                data |= devices[i].data;
            }
        }

        // regenerate control lines (integrate all devices)
        internal void regen_ctrl(int refid)
        {
            SCSIControl old = ctrl;
            ctrl = SCSIControl.S_PHASE_DATA_OUT;
            for (int i = 0; i < devCnt; i++)
            {
                ctrl |= devices[i].ctrl;
            }
            // Builds one letter per asserted line (R, A, K, Q, S, B, M, C, I, or a dot when
            // clear), then the phase name and the data byte, for the log.
            string ctnames = $"ctrl {(((ctrl & SCSIControl.S_RST) > 0)?'R':'.')}{(((ctrl & SCSIControl.S_ATN) > 0) ? 'A' : '.')}{(((ctrl & SCSIControl.S_ACK) > 0) ? 'K' : '.')}{(((ctrl & SCSIControl.S_REQ) > 0) ? 'Q' : '.')}{(((ctrl & SCSIControl.S_SEL) > 0) ? 'S' : '.')}{(((ctrl & SCSIControl.S_BSY) > 0) ? 'B' : '.')}{(((ctrl & SCSIControl.S_MSG) > 0) ? 'M' : '.')}{(((ctrl & SCSIControl.S_CTL) > 0) ? 'C' : '.')}{(((ctrl & SCSIControl.S_INP) > 0) ? 'I' : '.')} Phase[{phase[(uint)ctrl & 7]}] Data[0x{data:X4}]" ;
            Log(ctnames);
            for (int i = 0; i < devCnt; i++)
            {
                if ((devices[i]!=null) && (devices[i].ctrl != 0))
                {
                    Log($"device {i} = {(((devices[i].ctrl & SCSIControl.S_RST) > 0) ? 'R' : '.')}{(((devices[i].ctrl & SCSIControl.S_ATN) > 0) ? 'A' : '.')}{(((devices[i].ctrl & SCSIControl.S_ACK) > 0) ? 'K' : '.')}{(((devices[i].ctrl & SCSIControl.S_REQ) > 0) ? 'Q' : '.')}{(((devices[i].ctrl & SCSIControl.S_SEL) > 0) ? 'S' : '.')}{(((devices[i].ctrl & SCSIControl.S_BSY) > 0) ? 'B' : '.')}{(((devices[i].ctrl & SCSIControl.S_MSG) > 0) ? 'M' : '.')}{(((devices[i].ctrl & SCSIControl.S_CTL) > 0) ? 'C' : '.')}{(((devices[i].ctrl & SCSIControl.S_INP) > 0) ? 'I' : '.')}");
                }
            }
            // The bits set in xor are the combined lines that this write changed.
            uint xor = (uint)old ^ (uint)ctrl;
            if (xor != 0)
            {
                for (int i = 0; i < devCnt; i++)
                {
                    // The writer is skipped, so a device is not called back for its own change.
                    if (i != refid)
                    {
                        // Only devices waiting on at least one changed line are notified; a device
                        // with a zero wait mask is never called.
                        if ((devices[i].wait_ctrl & (SCSIControl)xor) != 0)
                        {
                            devices[i].dev.scsi_ctrl_changed();
                        }
                    }
                }
            }
        }

        public void Log(string message)
        {
            Logger.Log("scsi_bus: " + message, Logger.LogLevel.Info);
        }
    }

    /// <summary>
    /// Base for bus participants. The bus holds the device, and ConnectToBus gives the device the
    /// bus, its slot refid and its SCSI id; -1 and null mark a device not yet attached.
    /// </summary>
    public abstract class SCSIDevice
    {
        internal int scsi_refid;
        internal int scsi_id;
        internal SCSIBus scsi_bus;

        public abstract void DeviceStart();
        public abstract void DeviceReset();

        public abstract void scsi_ctrl_changed();

        protected SCSIDevice()
        {
            scsi_bus = null;
            scsi_refid = -1;
            scsi_id = -1;
        }

        public void ConnectToBus(SCSIBus bus, int refid, int default_scsi_id)
        {
            scsi_bus = bus;
            scsi_refid = refid;
            scsi_id = default_scsi_id;
        }

        internal virtual void Clock()
        {
        }

        public void Log(string message)
        {
            Logger.Log($"         => {device_name}: {message}", Logger.LogLevel.Info);
        }

        public string device_name = "SCSI";

    }

    public class HDDRegisters
    {
        public int refid = -1;
        public int scsi_id = -1;

        /// <summary>
        /// Mirror of this target's own control lines; SCSIHDD keeps its REQ bit here to tell
        /// whether an ACK answers its own request.
        /// </summary>
        public int scsi_ctrl = 0;

        public void DeviceReset()
        {
            scsi_ctrl = 0;
        }
    }
    /// <summary>
    /// A SCSI disk target: it answers a selection of its id, takes the command block, decodes it
    /// (TEST UNIT READY, REQUEST SENSE, INQUIRY, READ CAPACITY, READ/WRITE 6 and 10, MODE SENSE),
    /// moves the data with REQ/ACK handshakes and ends with status and COMMAND COMPLETE. The blocks
    /// (512 bytes) come from the attached image.
    /// </summary>
    public class SCSIHDD : SCSIDevice
    {
        private HDDRegisters regs;

        public const int BlockSize = 512;

        /// <summary>
        /// The disk image; null until a file is attached (the disk then reports NOT READY).
        /// </summary>
        internal IODevice? Image;

        /// <summary>
        /// Target-side phases, kept apart from the bus phase lines that StartPhase sets.
        /// </summary>
        private enum TargetPhase { BusFree, Selected, MessageOut, Command, DataIn, DataOut, Status, MessageIn }
        private TargetPhase phase = TargetPhase.BusFree;
        /// <summary>
        /// Holds the command block being received; 12 bytes fit the longest group that
        /// CommandLength handles.
        /// </summary>
        private byte[] cdb = new byte[12];
        private int cdbLength;
        private byte[] buffer = Array.Empty<byte>();
        private int count;
        /// <summary>
        /// True between ACK rising and ACK falling, so each edge is handled only once.
        /// </summary>
        private bool ackSeen;
        /// <summary>
        /// Direction of the last command's data; true means data goes to the initiator.
        /// </summary>
        private bool dataIn;
        private SCSIStatus status;
        /// <summary>
        /// Sense reported by the next REQUEST SENSE; Fail sets it, and it is cleared once it has
        /// been reported.
        /// </summary>
        private SCSISenseKeys senseKey;
        private SCSIAdditionalSenseCodes senseCode;

        /// <summary>
        /// The data of the last command: what a data-in command returns or a data-out command takes.
        /// </summary>
        internal byte[] Data => buffer;

        public SCSIHDD(SCSIBus bus, int default_scsi_id)
        {
            device_name = $"SCSI-HDD [{default_scsi_id}]";
            regs = new HDDRegisters();
            regs.scsi_id = default_scsi_id;
            // The bus slot is taken before ConnectToBus and DeviceReset, because the reset writes
            // through scsi_refid.
            regs.refid = bus.AddDevice(this);
            ConnectToBus(bus, regs.refid, default_scsi_id);
            DeviceReset();
        }

        public override void DeviceReset()
        {
            regs.DeviceReset();
            // Releases the data lines and drops all of this target's control lines, then waits on
            // every line so that any bus change reaches scsi_ctrl_changed.
            this.scsi_bus?.DataWrite(scsi_refid, 0);
            this.scsi_bus?.ControlWrite(scsi_refid, SCSIControl.S_PHASE_DATA_OUT, SCSIControl.S_ALL);
            regs.scsi_ctrl = 0;
            this.scsi_bus?.ControlWait(scsi_refid, SCSIControl.S_ALL, SCSIControl.S_ALL);
            phase = TargetPhase.BusFree;
        }

        public override void DeviceStart()
        {
            Log("Device start"); 
        }

        /// <summary>
        /// Follows the initiator: a selection of this id, then ACK rising (a byte is taken or
        /// given) and ACK falling (the next byte or the next phase).
        /// </summary>
        public override void scsi_ctrl_changed()
        {
            uint lines = scsi_bus.ControlRead();
            Log($"SCSI control changed: 0x{lines:X4}");
            SCSIControl ctrl = (SCSIControl)lines;

            // A bus reset returns the target to bus free from any phase.
            if ((ctrl & SCSIControl.S_RST) != 0)
            {
                DeviceReset();
                return;
            }

            switch (phase)
            {
                case TargetPhase.BusFree:
                    // Selection needs SEL up, BSY not yet asserted and this target's id bit on the
                    // data lines; id 3 answers when bit 0x08 is set. Asserting BSY is the answer.
                    if ((ctrl & SCSIControl.S_SEL) != 0 && (ctrl & SCSIControl.S_BSY) == 0 && (scsi_bus.DataRead() & (1 << scsi_id)) != 0)
                    {
                        Log("selected");
                        phase = TargetPhase.Selected;
                        scsi_bus.ControlWrite(scsi_refid, SCSIControl.S_BSY, SCSIControl.S_BSY);
                    }
                    return;
                case TargetPhase.Selected:
                    // The target waits for the initiator to release SEL; ATN at that moment means
                    // the initiator has a message to send first.
                    if ((ctrl & SCSIControl.S_SEL) == 0)
                    {
                        if ((ctrl & SCSIControl.S_ATN) != 0)
                            StartPhase(TargetPhase.MessageOut, 0);
                        else
                            StartPhase(TargetPhase.Command, 0);
                    }
                    return;
            }

            // ACK rising while this target's REQ is up means one byte has moved. In output phases
            // the initiator's byte is read off the bus, and in input phases the byte already
            // offered is counted. Dropping REQ then lets the initiator release ACK.
            if (!ackSeen && (ctrl & SCSIControl.S_ACK) != 0 && ((SCSIControl)regs.scsi_ctrl & SCSIControl.S_REQ) != 0)
            {
                ackSeen = true;
                if (!IsInputPhase())
                    TakeByte(scsi_bus.DataRead());
                else
                    count++;
                regs.scsi_ctrl &= ~(int)SCSIControl.S_REQ;
                scsi_bus.ControlWrite(scsi_refid, 0, SCSIControl.S_REQ);
            }
            else if (ackSeen && (ctrl & SCSIControl.S_ACK) == 0)
            {
                // ACK falling completes the handshake for one byte, so the next byte or phase
                // starts only now.
                ackSeen = false;
                NextByte(ctrl);
            }
        }

        private bool IsInputPhase()
        {
            return phase == TargetPhase.DataIn || phase == TargetPhase.Status || phase == TargetPhase.MessageIn;
        }

        private void TakeByte(byte b)
        {
            switch (phase)
            {
                case TargetPhase.MessageOut:
                    Log($"message out 0x{b:X2}");
                    break;
                case TargetPhase.Command:
                    if (count == 0)
                        cdbLength = CommandLength(b);
                    // count indexes the byte, so the first byte of the block decides how many
                    // bytes follow.
                    cdb[count] = b;
                    break;
                case TargetPhase.DataOut:
                    buffer[count] = b;
                    break;
            }
            count++;
        }

        private void NextByte(SCSIControl ctrl)
        {
            // Message out and command are handled here; the data, status and message-in phases are
            // handled in the switch below.
            if (!IsInputPhase() && phase != TargetPhase.DataOut)
            {
                // Message out goes on while ATN is held; the command ends with its group's length.
                if (phase == TargetPhase.MessageOut)
                {
                    StartPhase((ctrl & SCSIControl.S_ATN) != 0 ? TargetPhase.MessageOut : TargetPhase.Command, 0);
                    return;
                }
                // More command bytes are due, so REQ is raised again with the data lines released.
                if (count < cdbLength)
                {
                    Request(0);
                    return;
                }
                ExecuteCommand(cdb);
                // A failing command has an empty buffer, and so does one with no data such as TEST
                // UNIT READY, so both go straight to status with the status byte.
                if (status == SCSIStatus.SS_GOOD && buffer.Length > 0)
                    StartPhase(dataIn ? TargetPhase.DataIn : TargetPhase.DataOut, 0);
                else
                    StartPhase(TargetPhase.Status, (byte)status);
                return;
            }

            switch (phase)
            {
                case TargetPhase.DataIn:
                    // After the ACK for byte n, count is n+1 and the next byte is offered; once
                    // all bytes are sent, the status follows.
                    if (count < buffer.Length)
                        Request(buffer[count]);
                    else
                        StartPhase(TargetPhase.Status, (byte)status);
                    break;
                case TargetPhase.DataOut:
                    if (count < buffer.Length)
                        Request(0);
                    else
                    {
                        // The image is written only after the last byte arrived, and a write
                        // failure changes the status before it is sent.
                        WriteBlocks();
                        StartPhase(TargetPhase.Status, (byte)status);
                    }
                    break;
                case TargetPhase.Status:
                    // After status comes one message-in byte, COMMAND COMPLETE.
                    StartPhase(TargetPhase.MessageIn, (byte)SCSIMessages.SM_COMMAND_COMPLETE);
                    break;
                case TargetPhase.MessageIn:
                    Log("bus free");
                    // Drops all of this target's lines, BSY included, which ends the command.
                    phase = TargetPhase.BusFree;
                    regs.scsi_ctrl = 0;
                    scsi_bus.DataWrite(scsi_refid, 0);
                    scsi_bus.ControlWrite(scsi_refid, SCSIControl.S_PHASE_DATA_OUT, SCSIControl.S_ALL);
                    break;
            }
        }

        private void StartPhase(TargetPhase newPhase, byte firstByte)
        {
            phase = newPhase;
            count = 0;
            SCSIControl lines = newPhase switch
            {
                TargetPhase.MessageOut => SCSIControl.S_PHASE_MSG_OUT,
                TargetPhase.Command => SCSIControl.S_PHASE_COMMAND,
                TargetPhase.DataIn => SCSIControl.S_PHASE_DATA_IN,
                TargetPhase.Status => SCSIControl.S_PHASE_STATUS,
                TargetPhase.MessageIn => SCSIControl.S_PHASE_MSG_IN,
                _ => SCSIControl.S_PHASE_DATA_OUT,
            };
            // Only the phase bits change, so BSY stays asserted.
            scsi_bus.ControlWrite(scsi_refid, lines, SCSIControl.S_PHASE_MASK);
            // A data-in phase is started only with a non-empty buffer, so buffer[0] exists. Other
            // phases send firstByte, which output phases ignore.
            Request(newPhase == TargetPhase.DataIn ? buffer[0] : firstByte);
        }

        /// <summary>
        /// Puts the byte on the data lines in an input phase (releases them otherwise) and raises REQ.
        /// </summary>
        private void Request(byte b)
        {
            // In output phases these lines must be 0, because the bus ORs them with the
            // initiator's byte.
            scsi_bus.DataWrite(scsi_refid, IsInputPhase() ? b : (byte)0);
            regs.scsi_ctrl |= (int)SCSIControl.S_REQ;
            scsi_bus.ControlWrite(scsi_refid, SCSIControl.S_REQ, SCSIControl.S_REQ);
        }

        /// <summary>
        /// The length of a command block from its group code: group 0 has 6 bytes, groups 1 and 2
        /// have 10 and group 5 has 12.
        /// </summary>
        internal static int CommandLength(byte opcode)
        {
            // For example, 0x28 >> 5 = 1 gives 10 bytes, 0xA8 >> 5 = 5 gives 12, and 0x08 >> 5 = 0
            // gives 6.
            return (opcode >> 5) switch
            {
                1 or 2 => 10,
                5 => 12,
                _ => 6,
            };
        }

        /// <summary>
        /// Counts whole blocks only: an image of 1,048,576 bytes gives 2048, and a partial block at
        /// the end is not counted.
        /// </summary>
        private long Blocks => Image == null ? 0 : Image.FileLength / BlockSize;

        /// <summary>
        /// Decodes a command block. Afterwards Data holds what a data-in command returns, or the room
        /// for what a data-out command takes; a failing command leaves CHECK CONDITION with its sense.
        /// Returns true when the status is GOOD.
        /// </summary>
        internal bool ExecuteCommand(byte[] cdb)
        {
            SCSICommands command = (SCSICommands)cdb[0];
            // Each command starts with no data, the data-in direction and GOOD status, and each
            // case changes only what applies to it.
            buffer = Array.Empty<byte>();
            dataIn = true;
            status = SCSIStatus.SS_GOOD;
            Log($"command {command} ({cdb[0]:X2})");

            switch (command)
            {
                case SCSICommands.SC_TEST_UNIT_READY:
                    CheckReady();
                    break;
                case SCSICommands.SC_REQUEST_SENSE:
                    // Fixed-format sense data: code 0x70, the sense key at byte 2, 10 further
                    // bytes announced at byte 7, and the additional sense code split into a high
                    // byte at 12 and a low byte at 13.
                    byte[] sense = new byte[18];
                    sense[0] = 0x70;
                    sense[2] = (byte)senseKey;
                    sense[7] = 10;
                    sense[12] = (byte)((uint)senseCode >> 8);
                    sense[13] = (byte)senseCode;
                    // cdb[4] is the allocation length; 0 gives an empty buffer, and the command
                    // goes straight to status.
                    buffer = sense.Take(Math.Min((int)cdb[4], sense.Length)).ToArray();
                    senseKey = SCSISenseKeys.SK_NO_SENSE;
                    senseCode = SCSIAdditionalSenseCodes.SKC_NO_ADDITIONAL_SENSE_INFORMATION;
                    // Returns before the final status check. The sense has been consumed, so a
                    // second REQUEST SENSE reports no sense.
                    return true;
                case SCSICommands.SC_INQUIRY:
                    byte[] inquiry = new byte[36];
                    inquiry[2] = 2; // SCSI-2
                    inquiry[3] = 2; // response data format
                    inquiry[4] = 31; // additional length
                    System.Text.Encoding.ASCII.GetBytes("RETROCOR" + "SCSI DISK       " + "1.0 ").CopyTo(inquiry, 8);
                    // Cut to cdb[4] bytes like the sense data; the text fills bytes 8 to 35.
                    buffer = inquiry.Take(Math.Min((int)cdb[4], inquiry.Length)).ToArray();
                    break;
                case SCSICommands.SC_READ_CAPACITY:
                    // Returns the last block address and the block size, 4 bytes each and
                    // big-endian: 2048 blocks give 00 00 07 FF and 00 00 02 00.
                    if (CheckReady())
                        buffer = BigEndian((uint)(Blocks - 1), 4).Concat(BigEndian(BlockSize, 4)).ToArray();
                    break;
                case SCSICommands.SC_MODE_SENSE_6:
                    if (CheckReady())
                    {
                        // Header and one block descriptor; nothing can be changed.
                        bool changeable = (SCSIModeSense)(cdb[2] >> 6) == SCSIModeSense.SPC_CHANGEABLE_VALUES;
                        // A 4-byte header (data length 11, write-protect bit 0x80 in byte 2,
                        // descriptor length 8), then an 8-byte block descriptor with the block
                        // count at bytes 5 to 7 and the block length at 9 to 11.
                        byte[] mode = new byte[12];
                        mode[0] = 11;
                        mode[2] = (byte)(Image.read_only ? 0x80 : 0);
                        mode[3] = 8;
                        if (!changeable)
                        {
                            BigEndian((uint)Blocks, 3).CopyTo(mode, 5);
                            BigEndian(BlockSize, 3).CopyTo(mode, 9);
                        }
                        buffer = mode.Take(Math.Min((int)cdb[4], mode.Length)).ToArray();
                    }
                    break;
                case SCSICommands.SC_READ_6:
                case SCSICommands.SC_WRITE_6:
                case SCSICommands.SC_READ_10:
                case SCSICommands.SC_WRITE_10:
                    // Opcodes below 0x20 are group 0, the 6-byte forms.
                    bool group0 = cdb[0] < 0x20;
                    // READ/WRITE 6: a 21-bit block address and 0 meaning 256 blocks; the 10-byte
                    // forms have a 32-bit address and a 16-bit count.
                    uint lba = group0 ? (uint)(((cdb[1] & 0x1F) << 16) | (cdb[2] << 8) | cdb[3]) : (uint)((cdb[2] << 24) | (cdb[3] << 16) | (cdb[4] << 8) | cdb[5]);
                    // For READ/WRITE 6, bytes 01 02 03 at positions 1 to 3 give block 0x010203 =
                    // 66051; only the low five bits of byte 1 count.
                    int blocks = group0 ? (cdb[4] == 0 ? 256 : cdb[4]) : (cdb[7] << 8) | cdb[8];
                    if (!CheckReady())
                        break;
                    // The last block must lie inside the image: with 2048 blocks, start 2047 with
                    // 1 block passes and with 2 blocks fails.
                    if (lba + (long)blocks > Blocks)
                    {
                        Fail(SCSISenseKeys.SK_ILLEGAL_REQUEST, SCSIAdditionalSenseCodes.SKC_LOGICAL_BLOCK_ADDRESS_OUT_OF_RANGE);
                        break;
                    }
                    transferAddress = lba * (long)BlockSize;
                    // Allocated in both directions: filled from the image now for reads, or later
                    // by the initiator's bytes for writes.
                    buffer = new byte[blocks * BlockSize];
                    dataIn = command == SCSICommands.SC_READ_6 || command == SCSICommands.SC_READ_10;
                    if (dataIn)
                    {
                        Image.Seek(transferAddress);
                        // A negative ReadByte result is stored as 0.
                        for (int i = 0; i < buffer.Length; i++)
                            buffer[i] = (byte)Math.Max(Image.ReadByte(), 0);
                    }
                    break;
                default:
                    Fail(SCSISenseKeys.SK_ILLEGAL_REQUEST, SCSIAdditionalSenseCodes.SKC_INVALID_COMMAND_OPERATION_CODE);
                    break;
            }
            return status == SCSIStatus.SS_GOOD;
        }

        /// <summary>
        /// Byte offset of the first block, kept so that WriteBlocks can seek there after the
        /// data-out phase.
        /// </summary>
        private long transferAddress;

        /// <summary>
        /// Writes the data a WRITE command took to the image; a write-protected image gives DATA
        /// PROTECT.
        /// </summary>
        private void WriteBlocks()
        {
            Image.Seek(transferAddress);
            foreach (byte b in buffer)
            {
                // Stops at the first refused byte; bytes written before it stay in the image.
                if (!Image.WriteByte(b))
                {
                    Fail(SCSISenseKeys.SK_DATA_PROTECT, SCSIAdditionalSenseCodes.SKC_NO_ADDITIONAL_SENSE_INFORMATION);
                    return;
                }
            }
        }

        private bool CheckReady()
        {
            if (Image != null)
                return true;
            Fail(SCSISenseKeys.SK_NOT_READY, SCSIAdditionalSenseCodes.SKC_MEDIUM_NOT_PRESENT);
            return false;
        }

        private void Fail(SCSISenseKeys key, SCSIAdditionalSenseCodes code)
        {
            status = SCSIStatus.SS_CHECK_CONDITION;
            senseKey = key;
            senseCode = code;
            // Clearing the buffer means no data phase follows, only CHECK CONDITION status.
            buffer = Array.Empty<byte>();
        }

        private static byte[] BigEndian(uint value, int bytes)
        {
            byte[] b = new byte[bytes];
            // Puts the most significant byte first: 512 in 3 bytes gives 00 02 00.
            for (int i = 0; i < bytes; i++)
                b[i] = (byte)(value >> (8 * (bytes - 1 - i)));
            return b;
        }

        internal override void Clock()
        {
        }
    }
}
