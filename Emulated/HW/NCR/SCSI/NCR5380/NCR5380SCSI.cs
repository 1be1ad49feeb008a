/*
 * Emulates an NCR5380 SCSI controller on an emulated SCSIBus. The host reads and writes its
 * registers, while repeated Clock calls drive a timer-paced state machine that runs bus
 * arbitration and the DMA REQ/ACK handshakes. Bus control changes are reported back through
 * scsi_ctrl_changed, which watches for reset, BSY drops and REQ rising edges by comparing against
 * a snapshot kept in the Registers instance. All of these paths share that one Registers object:
 * register writes set its state and arm its timer, and later Clock calls carry the state forward.
 * IRQ and DRQ changes go through set_irq and set_drq, which mirror them into the bus-and-status
 * bits.
 */
using Emulated.HW.Common.SCSI;

namespace Emulated.HW.NCR.SCSI.NCR5380
{
    /// <summary>
    /// Register, state-machine and line state all live in the Registers object; only the bus handle
    /// and the phase-name table are kept here.
    /// </summary>
    public class NCR5380SCSI : SCSIDevice
    {
        private Registers regs;
        private SCSIBus? scsi_bus;

        /// <summary>
        /// Names indexed by the three phase bits of the control word, used only for logging;
        /// entries 4 and 5 are "*" placeholders.
        /// </summary>
        private string[] nscsi_phase = { "DATA OUT", "DATA IN", "COMMAND", "STATUS", "*", "*", "MESSAGE OUT", "MESSAGE IN" };

        /// <summary>
        /// Clears every register, including the IRQ/DRQ line flags and the timer, before setting
        /// has_lbs. It then registers with the bus, and the id it gets back tags every DataWrite
        /// and ControlWrite this device makes.
        /// </summary>
        public NCR5380SCSI(SCSIBus bus, bool hasLbs = false)
        {
            device_name = "NCR5380";
            regs = new Registers();
            regs.Clear();
            regs.has_lbs = hasLbs;
            scsi_bus = bus;
            scsi_refid = bus.AddDevice(this);
        }

        /// <summary>
        /// Must be called repeatedly to advance the state machine. When the tick count reaches
        /// zero, the timer is disabled and the next state step runs on the following call. For
        /// example, AdjustTimer(0) fires on the very next Clock, and AdjustTimer(2200) stores 22000
        /// ticks, so the step runs on the 22001st call.
        /// </summary>
        public void Clock()
        {
            if (regs.timerEnabled)
            {
                if (regs.timerTicks <= 0)
                {
                    regs.timerEnabled = false;
                    ExecuteTimerTick();
                }
                else
                {
                    regs.timerTicks--;
                }
            }
        }


        /// <summary>
        /// Decodes the register index as a RegistersRead5380 value. Indexes with no case, the
        /// write-only reset case, and any read while no bus is attached all return 0.
        /// </summary>
        public byte ReadRegister(byte reg)
        {
            RegistersRead5380 offset = (RegistersRead5380)reg;
            SCSIControl scsi_ctrl;

            if (scsi_bus == null)
                return 0;

            switch (offset)
            {
                case RegistersRead5380.CurrentData:
                    return scsi_bus.DataRead();

                case RegistersRead5380.InitiatorCommand:

                    return (byte)regs.icmd;

                case RegistersRead5380.Mode:

                    return (byte)regs.mode;

                case RegistersRead5380.TargetCommand:

                    return (byte)regs.tcmd;

                // Builds the byte from live bus lines rather than stored state. Since csstat
                // starts at 0, each ternary yields either that line's CS_ bit or 0, and the ORs
                // merge RST, BSY, REQ, MSG, C/D, I/O and SEL into one value.
                case RegistersRead5380.CurrentSCSIBusStatus:
                    scsi_ctrl = (SCSIControl)scsi_bus.ControlRead();

                    csstat_mask csstat = 0;
                    int csstat_rst = scsi_ctrl.HasFlag(SCSIControl.S_RST) ? (byte)csstat | (byte)csstat_mask.CS_RST : 0;
                    int csstat_bsy = scsi_ctrl.HasFlag(SCSIControl.S_BSY) ? (byte)csstat | (byte)csstat_mask.CS_BSY : 0;
                    int csstat_rsb = csstat_rst | csstat_bsy;

                    int csstat_req = scsi_ctrl.HasFlag(SCSIControl.S_REQ) ? (byte)csstat | (byte)csstat_mask.CS_REQ : 0;
                    int csstat_rbr = csstat_rsb | csstat_req;

                    int csstat_msg = scsi_ctrl.HasFlag(SCSIControl.S_MSG) ? (byte)csstat | (byte)csstat_mask.CS_MSG : 0;
                    int csstat_mrb = csstat_rbr | csstat_msg;

                    int csstat_cd = scsi_ctrl.HasFlag(SCSIControl.S_CTL) ? (byte)csstat | (byte)csstat_mask.CS_CD : 0;
                    int csstat_cdr = csstat_mrb | csstat_cd;

                    int csstat_io = scsi_ctrl.HasFlag(SCSIControl.S_INP) ? (byte)csstat | (byte)csstat_mask.CS_IO : 0;
                    int csstat_ior = csstat_cdr | csstat_io;

                    int csstat_sel = scsi_ctrl.HasFlag(SCSIControl.S_SEL) ? (byte)csstat | (byte)csstat_mask.CS_SEL : 0;

                    csstat = (csstat_mask)((byte)(csstat_ior | csstat_sel));

                    return (byte)csstat;
                // Combines the stored bas bits (IRQ, DRQ, end-of-DMA, busy error) with phase
                // match, ATN and ACK, which are computed from the bus on every read.
                case RegistersRead5380.BusAndStatus:
                    scsi_ctrl = (SCSIControl)scsi_bus.ControlRead();

                    uint scsi_pins = (byte)scsi_ctrl & 7u;
                    uint scsi_tcmd_phase = (byte)regs.tcmd & 7u;
                    bas_mask bas_phase_match = (scsi_pins & scsi_tcmd_phase) != 0 ? bas_mask.BAS_PHASEMATCH : 0;
                    bas_mask bas_atn = scsi_ctrl.HasFlag(SCSIControl.S_ATN) ? bas_mask.BAS_ATN : 0;
                    bas_mask bas_ack = scsi_ctrl.HasFlag(SCSIControl.S_ACK) ? bas_mask.BAS_ACK : 0;

                    bas_mask b = regs.bas | bas_phase_match | bas_atn | bas_ack;
                    return (byte)b;
                case RegistersRead5380.InputData:
                    return regs.idata;
                // Reading this register keeps only the listed bits, which clears the parity and
                // busy error flags. It then drops the IRQ line and still returns 0.
                case RegistersRead5380.ResetParityInterrupts:
                    regs.bas &= bas_mask.BAS_ENDOFDMA
                               | bas_mask.BAS_DMAREQUEST
                               | bas_mask.BAS_IRQACTIVE
                               | bas_mask.BAS_PHASEMATCH
                               | bas_mask.BAS_ATN
                               | bas_mask.BAS_ACK;
                    set_irq(false);
                    break;
            }

            return 0;
        }

        /// <summary>
        /// Register writes either latch values or change bus lines directly. The DMA start writes
        /// only arm the state machine, which Clock then drives.
        /// </summary>
        public void WriteRegister(byte reg, byte data)
        {
            RegistersWrite5380 offset = (RegistersWrite5380)reg;

            switch (offset)
            {
                case RegistersWrite5380.OutputData:
                    // The byte is driven to the bus only while the data-bus enable bit is set. It
                    // is latched in odata in every case, so a later IC_DBUS write or an
                    // arbitration start can drive it.
                    if (regs.icmd.HasFlag(icmd_mask.IC_DBUS))
                        scsi_data_w(data);
                    regs.odata = data;
                    break;

                case RegistersWrite5380.InitiatorCommand:

                    InitiatorCommandWrite(data);

                    break;

                case RegistersWrite5380.Mode:

                    ModeWrite(data);

                    break;

                case RegistersWrite5380.TargetCommand:

                    // With has_lbs, the TC_LBS bit is kept from the current value and the written
                    // bit is ignored. For example, if LBS is currently set and data is 0x03, the
                    // result is LBS|0x03.
                    if (regs.has_lbs)
                    {
                        byte mask = (byte)tcmd_mask.TC_LBS;
                        mask = (byte)(~mask);
                        regs.tcmd = (tcmd_mask)(byte)((byte)(regs.tcmd & tcmd_mask.TC_LBS) | (byte)(data & mask));
                    }
                    else
                    {
                        regs.tcmd = (tcmd_mask)data;
                    }

                    break;

                // Takes effect only in DMA mode. It puts the machine in DMA_OUT_DRQ and zeroes the
                // tick count.
                case RegistersWrite5380.StartDMASend:
                    if (regs.mode.HasFlag(mode_mask.MODE_DMA))
                    {
                        regs.state = State.DMA_OUT_DRQ;
                        regs.timerTicks = 0;
                    }

                    break;
                case RegistersWrite5380.StartDMATargetReceive:
                case RegistersWrite5380.SelectEnable:
                    break;
                // Starts inbound DMA only when DMA mode is set and target mode is clear.
                // AdjustTimer(0) makes the next Clock take the first DMA_IN_REQ step.
                case RegistersWrite5380.StartDMAInitiatorReceive:
                    Log($"sdir_w 0x{data:X2}");
                    if (regs.mode.HasFlag(mode_mask.MODE_DMA) && ((regs.mode & mode_mask.MODE_TARGET) == 0))
                    {
                        regs.state = State.DMA_IN_REQ;
                        regs.AdjustTimer(0);
                    }

                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Every test here compares the new value against the old regs.mode, so the mode is stored
        /// only at the end.
        /// </summary>
        private void ModeWrite(byte data)
        {
            Log($"Mode Write 0x{data:X2}");
            var newmode = (mode_mask)(data);

            // Clearing BSYIRQ clears a pending busy-error flag; the mask keeps every other bit.
            if ((newmode & mode_mask.MODE_BSYIRQ) == 0)
            {
                regs.bas &= 
                  bas_mask.BAS_ENDOFDMA
                                | bas_mask.BAS_DMAREQUEST
                                | bas_mask.BAS_PARITYERROR
                                | bas_mask.BAS_IRQACTIVE
                                | bas_mask.BAS_PHASEMATCH
                                | bas_mask.BAS_ATN
                                | bas_mask.BAS_ACK;
            }

            // Leaving DMA mode stops the machine and the timer, clears end-of-DMA and LBS, and
            // drops DRQ. Because the write is masked to S_ACK, only this device's ACK line is
            // affected.
            if (regs.mode.HasFlag(mode_mask.MODE_DMA) && !newmode.HasFlag(mode_mask.MODE_DMA))
            {
                regs.state = State.IDLE;
                regs.timerEnabled = false;

                regs.bas &= bas_mask.BAS_DMAREQUEST
                                | bas_mask.BAS_PARITYERROR
                                | bas_mask.BAS_IRQACTIVE
                                | bas_mask.BAS_PHASEMATCH
                                | bas_mask.BAS_BUSYERROR
                                | bas_mask.BAS_ATN
                                | bas_mask.BAS_ACK;

                if (regs.has_lbs)
                {
                    regs.tcmd = (tcmd_mask)(regs.tcmd & ~tcmd_mask.TC_LBS);
                }
                set_drq(false);
                scsi_bus?.ControlWrite(scsi_refid, SCSIControl.S_PHASE_DATA_OUT, SCSIControl.S_ACK);
            }

            // The XOR isolates bits that changed, so re-writing the same arbitration bit neither
            // restarts nor aborts arbitration.
            var changedMode = regs.mode ^ newmode;
            if (changedMode.HasFlag(mode_mask.MODE_ARBITRATE))
            {
                // A rising arbitration bit clears lost-arbitration and schedules ARB_BUS_FREE on
                // the next Clock. A falling bit abandons arbitration and clears IC_TEST and IC_LA.
                if (newmode.HasFlag(mode_mask.MODE_ARBITRATE))
                {
                    regs.icmd &= (icmd_mask)~icmd_mask.IC_LA;
                    regs.state = State.ARB_BUS_FREE;
                    regs.AdjustTimer(0);
                }
                else
                {
                    regs.state = State.IDLE;
                    regs.icmd &= (icmd_mask)~(icmd_mask.IC_TEST | icmd_mask.IC_LA);
                }
            }
            regs.mode = (mode_mask)data;
        }

        /// <summary>
        /// Without IC_RST, this write updates the data-bus drive and the control lines. With
        /// IC_RST, it resets the chip, asserts RST on the bus and raises IRQ.
        /// </summary>
        private void InitiatorCommandWrite(byte data)
        {

            Log($"InitiatorCommandWrite 0x{data:X2}");

            var newicmd = (icmd_mask)data;

            if ((newicmd & icmd_mask.IC_RST) != icmd_mask.IC_RST)
            {
                var changed = newicmd ^ regs.icmd;

                // Toggling IC_DBUS drives the latched odata onto the bus, or puts 0 there when the
                // bit is cleared.
                if (changed.HasFlag(icmd_mask.IC_DBUS))
                    scsi_data_w(newicmd.HasFlag(icmd_mask.IC_DBUS) ? regs.odata : (byte)0);

                var newstate = (byte)((byte)newicmd & (byte)(icmd_mask.IC_WRITE));
                newstate = (byte)(newstate & unchecked((byte)~icmd_mask.IC_DBUS));
                var cur = regs.icmd & icmd_mask.IC_PHASE;
                if (newstate != (byte)cur)
                {
                    // In target mode only RST, SEL and BSY follow this register. As an initiator,
                    // ATN and ACK are driven from it as well.
                    var mask = (regs.mode.HasFlag(mode_mask.MODE_TARGET))
                        ? SCSIControl.S_RST | SCSIControl.S_SEL | SCSIControl.S_BSY
                        : SCSIControl.S_RST | SCSIControl.S_ATN | SCSIControl.S_ACK | SCSIControl.S_SEL | SCSIControl.S_BSY;

                    // Each asserted icmd line bit maps to the matching SCSIControl line, and the
                    // mask selects which of them this write may change.
                    var newscsi = ((newicmd & icmd_mask.IC_RST) == icmd_mask.IC_RST ? SCSIControl.S_RST : 0)
                        | ((newicmd & icmd_mask.IC_ACK) == icmd_mask.IC_ACK ? SCSIControl.S_ACK : 0)
                        | ((newicmd & icmd_mask.IC_BSY) == icmd_mask.IC_BSY ? SCSIControl.S_BSY : 0)
                        | ((newicmd & icmd_mask.IC_SEL) == icmd_mask.IC_SEL ? SCSIControl.S_SEL : 0)
                        | ((newicmd & icmd_mask.IC_ATN) == icmd_mask.IC_ATN ? SCSIControl.S_ATN : 0);

                    Log($"changing control lines 0x{(uint)newscsi:X4}");
                    scsi_bus?.ControlWrite(scsi_refid, newscsi, mask);
                }
            }
            else
            {
                Log("scsi reset issued");
                // DeviceReset releases all lines first; RST is then asserted alone under an S_RST
                // mask.
                DeviceReset();
                scsi_bus?.ControlWrite(scsi_refid, SCSIControl.S_RST, SCSIControl.S_RST);
                set_irq(true);
            }
            // Only the IC_WRITE bits are taken from the written value. Other bits, such as those
            // set by arbitration, keep their current values.
            regs.icmd = (regs.icmd & (icmd_mask)(~icmd_mask.IC_WRITE)) | (newicmd & icmd_mask.IC_WRITE);

        }


        /// <summary>
        /// A negative return leaves the timer off until an external event re-arms it. Otherwise the
        /// returned delay re-arms it, unless the machine has gone IDLE.
        /// </summary>
        private void ExecuteTimerTick()
        {
            var timer = state_step();

            if (timer < 0)
                return;

            if (regs.state != State.IDLE)
                regs.AdjustTimer(timer);


        }

        /// <summary>
        /// Runs one state transition from the current bus lines. It returns a delay for
        /// AdjustTimer, or -1 to wait for dma_w, dma_r or a REQ edge in scsi_ctrl_changed. A return
        /// of 0 in a non-IDLE state makes the next Clock poll again.
        /// </summary>
        private int state_step()
        {
            var scsi_ctrl = (SCSIControl)scsi_bus.ControlRead();

            int timer = 0;

            switch (regs.state)
            {
                case State.ARB_BUS_FREE:
                    {
                        // Arbitration proceeds only when RST, BSY and SEL are all released.
                        // Otherwise the machine goes IDLE, and the zero return is not re-armed.
                        if ((scsi_ctrl & (SCSIControl.S_RST | SCSIControl.S_BSY | SCSIControl.S_SEL)) == 0)
                        {
                            Log("arbitration: bus free");
                            regs.icmd |= icmd_mask.IC_TEST;
                            regs.state = State.ARB_START;
                            // Evaluates to 1700, which AdjustTimer turns into 17000 ticks before
                            // ARB_START.
                            timer = 25 * 68;
                        }
                        else
                        {
                            Log("arbitration: bus not free");
                            regs.state = State.IDLE;
                        }
                        break;
                    }
                // Puts this device's id byte from odata on the data bus and asserts BSY. It then
                // waits 22000 ticks before comparing.
                case State.ARB_START:
                    Log("arbitration: started");
                    regs.icmd |= icmd_mask.IC_BSY;
                    regs.state = State.ARB_EVALUATE;
                    timer = 2200;
                    scsi_bus.DataWrite(scsi_refid, regs.odata);
                    scsi_bus.ControlWrite(scsi_refid, SCSIControl.S_BSY, SCSIControl.S_BSY);
                    break;
                case State.ARB_EVALUATE:
                    // Lost if SEL is asserted or a higher data bit than odata's is on the bus. For
                    // example, odata 0x08 gives ~(0x07|0x08), which keeps only the bits above
                    // 0x0F; bus value 0x28 then leaves 0x20, so arbitration is lost.
                    var res = scsi_ctrl.HasFlag(SCSIControl.S_SEL) || ((scsi_bus.DataRead() & ~((regs.odata - 1) | regs.odata)) != 0) ? true : false;
                    if (res)
                    {
                        Log("arbitration: lost");
                        // On loss, the machine records lost arbitration and releases the data bus
                        // and BSY. On a win, BSY stays asserted for the selection that follows.
                        regs.icmd &= (icmd_mask)(~icmd_mask.IC_BSY);
                        regs.icmd |= icmd_mask.IC_LA;
                        regs.state = State.IDLE;
                        scsi_bus.DataWrite(scsi_refid, 0);
                        scsi_bus.ControlWrite(scsi_refid, SCSIControl.S_PHASE_DATA_OUT, SCSIControl.S_BSY);
                    }
                    else
                    {
                        Log("arbitration: won");
                        regs.state = State.IDLE;
                    }

                    break;
                // Latches a byte only when REQ is asserted and the bus phase equals the
                // target-command phase. It then raises DRQ and asserts ACK.
                case State.DMA_IN_REQ:
                    if (scsi_ctrl.HasFlag(SCSIControl.S_REQ))
                    {
                        uint scsi_phs = (uint)scsi_ctrl & 7u;
                        var tcmd_phs = regs.tcmd & tcmd_mask.TC_PHASE;
                        if (scsi_phs == (byte)tcmd_phs)
                        {
                            regs.idata = scsi_bus.DataRead();
                            Log($"dma in: 0x{regs.idata:X2}");
                            regs.state = State.DMA_IN_ACK;
                            set_drq(true);
                            scsi_bus.ControlWrite(scsi_refid, SCSIControl.S_ACK, SCSIControl.S_ACK);
                        }
                        // Any REQ stops polling. The machine then waits for dma_r or a REQ edge,
                        // so a mismatched phase is not retried here.
                        timer = -1;
                    }
                    break;
                // Waits for the target to drop REQ, then releases ACK. It goes IDLE if end-of-DMA
                // was signalled, otherwise to DMA_IN_DRQ.
                case State.DMA_IN_ACK:
                    if (!scsi_ctrl.HasFlag(SCSIControl.S_REQ))
                    {
                        regs.state = regs.bas.HasFlag(bas_mask.BAS_ENDOFDMA) ? State.IDLE : State.DMA_IN_DRQ;
                        scsi_bus.ControlWrite(scsi_refid, SCSIControl.S_PHASE_DATA_OUT, SCSIControl.S_ACK);
                    }

                    break;
                // Raises DRQ and stops the timer until dma_w supplies the next byte and re-arms
                // it.
                case State.DMA_OUT_DRQ:
                    regs.state = State.DMA_OUT_REQ;
                    set_drq(true);
                    timer = -1;
                    break;
                // On REQ with a matching phase, drives odata and asserts ACK. Without REQ, the
                // zero return keeps polling each Clock.
                case State.DMA_OUT_REQ:
                    if (scsi_ctrl.HasFlag(SCSIControl.S_REQ))
                    {
                        uint scsi_phs = (uint)scsi_ctrl & 7u;
                        tcmd_mask tcmd_phs = regs.tcmd & tcmd_mask.TC_PHASE;
                        if (scsi_phs == (byte)tcmd_phs)
                        {
                            Log($"dma out: 0x{regs.odata:X2}");
                            regs.state = State.DMA_OUT_ACK;
                            scsi_bus.DataWrite(scsi_refid, regs.odata);
                            scsi_bus.ControlWrite(scsi_refid, SCSIControl.S_ACK, SCSIControl.S_ACK);
                        }
                    }
                    break;
                // After REQ drops, the data and ACK are released. At end-of-DMA the machine goes
                // IDLE and sets TC_LBS when has_lbs is set; otherwise it loops back to request the
                // next byte.
                case State.DMA_OUT_ACK:
                    if (!scsi_ctrl.HasFlag(SCSIControl.S_REQ))
                    {
                        if (regs.bas.HasFlag(bas_mask.BAS_ENDOFDMA))
                        {
                            regs.state = State.IDLE;
                            if (regs.has_lbs)
                                regs.tcmd |= tcmd_mask.TC_LBS;
                        }
                        else
                        {
                            regs.state = State.DMA_OUT_DRQ;
                        }
                        scsi_bus.DataWrite(scsi_refid, 0);
                        scsi_bus.ControlWrite(scsi_refid, SCSIControl.S_PHASE_DATA_OUT, SCSIControl.S_ACK);
                    }
                    break;
                case State.IDLE:
                    break;
                default:
                    break;
            }

            return timer;
        }

        /// <summary>
        /// A nonzero state in DMA mode latches end-of-DMA, which the ACK states check to finish the
        /// transfer. It raises IRQ only when EOP interrupts are enabled.
        /// </summary>
        private void eop_w(int state)
        {
            Log($"eop_w {state}");
            if (state != 0 && (regs.mode.HasFlag(mode_mask.MODE_DMA)))
            {
                regs.bas |= bas_mask.BAS_ENDOFDMA;
                if (regs.mode.HasFlag(mode_mask.MODE_EOPIRQ))
                {
                    Log("eop irq asserted");
                    set_irq(true);
                }
            }
        }

        /// <summary>
        /// Host side of an outbound DMA byte. It drops DRQ and, in DMA mode, stores the byte and
        /// runs the next step on the next Clock.
        /// </summary>
        private void dma_w(byte data)
        {
            set_drq(false);

            if (regs.mode.HasFlag(mode_mask.MODE_DMA))
            {
                regs.odata = data;
                regs.AdjustTimer(0);
            }
        }

        /// <summary>
        /// Host side of an inbound DMA byte. It drops DRQ, re-arms the timer only in DMA mode, and
        /// returns the latched input byte in every case.
        /// </summary>
        private byte dma_r()
        {
            set_drq(false);

            if (regs.mode.HasFlag(mode_mask.MODE_DMA))
            {
                regs.AdjustTimer(0);
            }

            return regs.idata;
        }

        /// <summary>
        /// Drives a byte onto the data bus, subject to the direction and phase rules below.
        /// </summary>
        private void scsi_data_w(byte data)
        {
            if (scsi_bus == null)
                return;

            uint scsi_ctrl = scsi_bus.ControlRead();
            uint scsi_pins = scsi_ctrl & 7u;
            uint scsi_tcmd_phase = (byte)regs.tcmd & 7u;

            // In target mode it always drives. As an initiator, it drives only when I/O is
            // deasserted and the low three control bits equal the target-command phase bits.
            if (((regs.mode & mode_mask.MODE_TARGET) != 0) || (((scsi_ctrl & (uint)SCSIControl.S_INP) == 0) && (scsi_pins == scsi_tcmd_phase)))
            {
                Log($"scsi data 0x{data:X2}");
                scsi_bus.DataWrite(scsi_refid, data);
            }
        }

        /// <summary>
        /// Acts only on a change. It mirrors the line into BAS_IRQACTIVE, stores it, and notifies
        /// the handler, so repeated calls with the same value do nothing.
        /// </summary>
        private void set_irq(bool irq_state)
        {
            if (irq_state != regs.IrqState)
            {
                Log($"set_irq {irq_state}");

                if (irq_state)
                {
                    regs.bas |= bas_mask.BAS_IRQACTIVE;
                }
                else
                {
                    regs.bas &=
                                bas_mask.BAS_ENDOFDMA |
                                bas_mask.BAS_DMAREQUEST |
                                bas_mask.BAS_PARITYERROR |
                                bas_mask.BAS_PHASEMATCH |
                                bas_mask.BAS_BUSYERROR |
                                bas_mask.BAS_ATN |
                                bas_mask.BAS_ACK;
                }

                regs.IrqState = irq_state;
                m_irq_handler(regs.IrqState);
            }
        }

        /// <summary>
        /// Same change-only pattern as set_irq, applied to the DMA request line and its
        /// BAS_DMAREQUEST bit.
        /// </summary>
        private void set_drq(bool drq_state)
        {
            if (drq_state != regs.DrqState)
            {
                Log($"set_drq {drq_state}");

                if (drq_state)
                {
                    regs.bas |= bas_mask.BAS_DMAREQUEST;
                }
                else
                {
                    regs.bas &=
                                bas_mask.BAS_ENDOFDMA |
                                bas_mask.BAS_PARITYERROR |
                                bas_mask.BAS_IRQACTIVE |
                                bas_mask.BAS_PHASEMATCH |
                                bas_mask.BAS_BUSYERROR |
                                bas_mask.BAS_ATN |
                                bas_mask.BAS_ACK;
                }

                regs.DrqState = drq_state;
                m_drq_handler(regs.DrqState);
            }
        }

        /// <summary>
        /// Registers.DeviceReset clears the data, command, mode and status registers but not the
        /// machine state or timer. This method also releases all bus lines and lowers IRQ and DRQ.
        /// </summary>
        public override void DeviceReset()
        {
            regs.DeviceReset();
            scsi_bus?.DataWrite(scsi_refid, 0);
            scsi_bus?.ControlWrite(scsi_refid, SCSIControl.S_PHASE_DATA_OUT, SCSIControl.S_ALL);
            // Resets the edge-detection snapshot so the next bus change is compared against
            // released lines.
            regs.scsi_ctrl = SCSIControl.S_PHASE_DATA_OUT;
            scsi_bus?.ControlWait(scsi_refid, SCSIControl.S_ALL, SCSIControl.S_ALL);
            set_irq(false);
            set_drq(false);
        }

        public override void DeviceStart()
        {
        }

        /// <summary>
        /// Called when bus control lines change. It compares the new lines with the snapshot from
        /// the previous call to find reset, BSY-drop and REQ-rise events.
        /// </summary>
        public override void scsi_ctrl_changed()
        {
            if (scsi_bus == null)
                return;

            var scsi_ctrl = (SCSIControl)scsi_bus.ControlRead();

            if (scsi_ctrl.HasFlag(SCSIControl.S_RST))
            {
                Log($"scsi_ctrl_changed 0x{(uint)scsi_ctrl:X4} BUS RESET");
            }
            else if (scsi_ctrl.HasFlag(SCSIControl.S_BSY) && !scsi_ctrl.HasFlag(SCSIControl.S_SEL))
            {
                // The phase is the control word masked by S_PHASE_MSG_IN, used directly as an
                // index into the eight-entry name table.
                var phs = scsi_ctrl & SCSIControl.S_PHASE_MSG_IN;
                var phase = nscsi_phase[(uint)phs];
                var req = scsi_ctrl.HasFlag(SCSIControl.S_REQ) ? "REQ" : " ";
                var ack = scsi_ctrl.HasFlag(SCSIControl.S_ACK) ? "ACK" : " ";
                Log($"scsi_ctrl_changed 0x{(uint)scsi_ctrl:X4} phase {phase} {req}{ack}");
            }
            else if (scsi_ctrl.HasFlag(SCSIControl.S_BSY))
            {
                Log($"scsi_ctrl_changed 0x{(uint)scsi_ctrl:X4} arbitration/selection");
            }
            else
            {
                Log("scsi_ctrl_changed  BUS FREE");
            }

            // The busy-error flag is cleared on every change; the disconnect branch below may set
            // it again.
            regs.bas &=
                        bas_mask.BAS_ENDOFDMA |
                        bas_mask.BAS_DMAREQUEST |
                        bas_mask.BAS_PARITYERROR |
                        bas_mask.BAS_IRQACTIVE |
                        bas_mask.BAS_PHASEMATCH |
                        bas_mask.BAS_ATN |
                        bas_mask.BAS_ACK;

            // A bus RST from any device resets this chip and raises IRQ.
            if (scsi_ctrl.HasFlag(SCSIControl.S_RST))
            {
                Log("scsi reset received");
                DeviceReset();
                set_irq(true);
            }
            else if (!regs.mode.HasFlag(mode_mask.MODE_TARGET) && regs.scsi_ctrl.HasFlag(SCSIControl.S_BSY) && !scsi_ctrl.HasFlag(SCSIControl.S_BSY))
            {
                // BSY falling while this chip is an initiator means the target disconnected. It
                // keeps only RST and TEST in icmd, leaves DMA mode and clears end-of-DMA,
                // optionally flags a busy error, and releases the bus.
                Log("target disconnected");

                regs.icmd &= icmd_mask.IC_RST | icmd_mask.IC_TEST;
                if (regs.mode.HasFlag(mode_mask.MODE_DMA))
                {

                    regs.mode &= mode_mask.MODE_BLOCKDMA |
                                mode_mask.MODE_TARGET |
                                mode_mask.MODE_PARITYCHK |
                                mode_mask.MODE_PARITYIRQ |
                                mode_mask.MODE_EOPIRQ |
                                mode_mask.MODE_BSYIRQ |
                                mode_mask.MODE_ARBITRATE;

                    regs.bas &= bas_mask.BAS_DMAREQUEST
                                | bas_mask.BAS_PARITYERROR
                                | bas_mask.BAS_IRQACTIVE
                                | bas_mask.BAS_PHASEMATCH
                                | bas_mask.BAS_BUSYERROR
                                | bas_mask.BAS_ATN
                                | bas_mask.BAS_ACK;

                    set_drq(false);
                }
                if (regs.mode.HasFlag(mode_mask.MODE_BSYIRQ))
                {
                    regs.bas |= bas_mask.BAS_BUSYERROR;
                    set_irq(true);
                }
                regs.state = State.IDLE;
                regs.DisableTimer();
                scsi_bus.DataWrite(scsi_refid, 0);
                scsi_bus.ControlWrite(scsi_refid, SCSIControl.S_PHASE_DATA_OUT, SCSIControl.S_ALL);
            }
            else if (!regs.scsi_ctrl.HasFlag(SCSIControl.S_REQ) && scsi_ctrl.HasFlag(SCSIControl.S_REQ) && regs.mode.HasFlag(mode_mask.MODE_DMA))
            {
                // A REQ rising edge in DMA mode either wakes a machine waiting after a -1 return,
                // or, on a phase mismatch, stops the machine and raises both DRQ and IRQ.
                uint scsi_phase = (uint)scsi_ctrl & 7u;
                uint target_phase = ((byte)regs.tcmd & 7u);
                if (scsi_phase == target_phase)
                {
                    if (regs.state != State.IDLE && !regs.timerEnabled)
                        regs.AdjustTimer(0);
                }
                else
                {
                    Log($"phase mismatch {scsi_phase} != {target_phase}");
                    regs.state = State.IDLE;
                    regs.DisableTimer();
                    set_drq(true);
                    set_irq(true);
                }
            }

            // Stored last, after any reset above, so the next call sees these lines as the
            // previous state.
            regs.scsi_ctrl = scsi_ctrl;
        }

        /// <summary>
        /// Receives each IRQ change from set_irq; its body is empty here, as is the DRQ handler's
        /// below.
        /// </summary>
        private void m_irq_handler(bool irq_state)
        {
        }

        private void m_drq_handler(bool drq_state)
        {
        }
    }
}
