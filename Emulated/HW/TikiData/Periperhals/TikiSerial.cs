using Emulated.HW.TikiData.RTC;
using Emulated.HW.Zilog.CPU.Z80;
using Emulated.HW.Common.CPU;
using System.Linq;
using System.Collections.Generic;
using Emulated.Lib;
using SDL2;

namespace Emulated.HW.TikiData.Periperhals;

/// <summary>
/// Two-channel serial controller modelled at the register level; no characters are actually sent or
/// received.
/// </summary>
public class TikiSerial
{
    private struct serParams
    {
        public int receiveBits;    // number of bits per character
        public int sendBits;    // bits to send
        public parity parity;
        public stopBits stopBits;    // 0 = 1 bit, 1 = 1.5 bit, 2 = 2 bit
        public int baud;    // baudrate
        public int regPtr;    // pointer to registers for command
        public int clkDiv;    // clock divisor
        public bool exi;    // extern interrupt enabled
        public bool txi;    // transmit buffer empty interrupt enabled
        public bool sav;    // status affects vector
        public rxiType rxi;    // receive interrupt params
        public bool rxe;    // receive enabled
        public bool ae;    // auto enables
        public bool txe;    // transmit enabled
        public bool rxa;    // receive character available
        public bool newChar;    // read or received since last interrupt
    }
    private enum parity
    {
        PAR_NONE = 0,
        PAR_EVEN,
        PAR_ODD
    }

    private enum stopBits
    {
        ONE_SB = 0,    //1 stop bit
        ONE_PT_FIVE_SB,      //1.5 stop bit
        TWO_SB
    }

    private enum rxiType
    {
        RXI_NONE,                //no interrupt
        RXI_FIRST,               //interrupt on first character
        RXI_ALL_PAR_CHANGE_VEC,  //interrupts on all char, parity error sets bit, change vector
        RXI_ALL_PAR_DONT_CHANGE_VEC  //special recv cond int, no change on parity error, change vector
    }



    serParams serAParams;
    serParams serBParams;
    CpuZ80 z80cpu;
    TikiCtc ctc;

    byte intVector;
    bool st28b = false;
    public TikiSerial(CpuBase cpu, TikiCtc ctcIn)
    {
        serAParams = new serParams();
        serBParams = new serParams();
        z80cpu = (CpuZ80)cpu;
        ctc = ctcIn;
    }

    // Set serial parameters
    private void SetSerialParameters(serParams p1Params, serParams p2Params)
    {
        // Do nothing
    }
    // Get char from buffer
    // Port 0 is console, Port 1 is expansion bus
    private byte getChar(byte port)
    {
        return 0;
    }

    // Send char to serial device
    private void sendChar(int port, byte value)
    {
    }

    private void PrintCharacter(byte value)
    {
    }


    // Write to serial port
    public void WriteToSerialPort(byte port, byte value)
    {
        // This takes a copy of the struct, which is enough here because it is only read.
        serParams sp1p = getSerialParams( port);
        if (sp1p.txe)   // Tx enabled?   // transmit enabled
            sendChar(0, value);   // or is it TxC_A?
    }

    // Read from serial port
    public byte ReadFromSerialPort(byte port)
    {
        // A ref is needed so that clearing rxa changes the stored struct and not a copy.
        ref serParams sp1p = ref getSerialParams(port);

        if (sp1p.rxa)
        {
            sp1p.rxa = false;   // new receive char needed
            return getChar(port);   // or else RxC_A?
        }
        return 0;
    }

    private void setST28b(bool status)
    {
        st28b = status;
        recalcBaud();
    }

    // Write to serial control port
    public void WriteSerialPort_Control(byte port, byte value)
    {
        ref serParams sp1p = ref getSerialParams(port);

        // Writes go through a register pointer: register 0 sets the pointer for the next write,
        // and every other register resets it to 0 after one write.
        int ptr = sp1p.regPtr;
        switch (ptr)
        {
            case 0:    // CommandReg
                sp1p.regPtr = (value & 0x07);  // next register to write
                                               // Command decode 
                if ((value & 0x38) == 0x18)  // error reset 
                    sp1p.newChar = false;    // reset char read & int. param.
                if ((value & 0x38) == 0x20)     // receive reset
                    sp1p.newChar = false;
                break;
            case 1:    // IntModeReq - Interrupt Setup
                sp1p.regPtr = 0x00;    // back to reg 0
                sp1p.exi = ((value & 0x01) != 0);
                sp1p.txi = ((value & 0x02) != 0);
                sp1p.sav = ((value & 0x04) != 0);
                switch (value & 0x18)    // receiver interrupt params
                {
                    case 0x00:
                        sp1p.rxi = rxiType.RXI_NONE; break;
                    case 0x08:
                        sp1p.rxi = rxiType.RXI_FIRST; break;
                    case 0x10:
                        sp1p.rxi = rxiType.RXI_ALL_PAR_CHANGE_VEC; break;
                    case 0x18:
                        sp1p.rxi = rxiType.RXI_ALL_PAR_DONT_CHANGE_VEC; break;
                }
                break;
            case 2:    // Int Vector Reg
                sp1p.regPtr = 0x00;    // back to reg 0
                this.intVector = value;  // store current interrupt vector
                break;
            case 3:    // Rx Ctrl
                sp1p.regPtr = 0x00;    // back to reg 0
                sp1p.rxe = ((value & 1) != 0);    // receive enable
                sp1p.ae = ((value & 0x20) != 0);    // enables if DCD & CTS active
                // The bit patterns are not in numeric order: 0x40 means 7 bits and 0x80 means 6.
                switch (value & 0xC0)    // receive bits per char
                {
                    case 0x00: sp1p.receiveBits = 5; break;
                    case 0x40: sp1p.receiveBits = 7; break;
                    case 0x80: sp1p.receiveBits = 6; break;
                    case 0xC0: sp1p.receiveBits = 8; break;
                }
                break;
            case 4:    // Mode Def
                sp1p.regPtr = 0x00;    // back to reg 0
                if ((value & 0x01) == 0)   // Parity enabled
                    sp1p.parity = parity.PAR_NONE;
                else
                    sp1p.parity = ((value & 0x02) != 0) ? parity.PAR_EVEN : parity.PAR_ODD;
                switch (value & 0x0C)     //Stop Bits
                {
                    case 0x00:
                    case 0x04:
                        //error
                        sp1p.stopBits = stopBits.ONE_SB;
                        break;
                    case 0x08:
                        sp1p.stopBits = stopBits.ONE_PT_FIVE_SB;
                        break;
                    case 0x0C:
                        sp1p.stopBits = stopBits.TWO_SB;
                        break;
                }
                switch (value & 0xC0)    // clock divider
                {
                    case 0x00: sp1p.clkDiv = 1; break;
                    case 0x40: sp1p.clkDiv = 16; break;
                    case 0x80: sp1p.clkDiv = 32; break;
                    case 0xC0: sp1p.clkDiv = 64; break;
                }
                break;
            case 5:    // Tx Ctrl
                sp1p.regPtr = 0x00;    // back to reg 0
                sp1p.txe = ((value & 8) != 0);    // transmit enable
                switch (value & 0xC0)    // transmit bits per char
                {
                    case 0x00: sp1p.sendBits = 5; break;
                    case 0x40: sp1p.sendBits = 7; break;
                    case 0x80: sp1p.sendBits = 6; break;
                    case 0xC0: sp1p.sendBits = 8; break;
                }
                break;
        }
        recalcBaud();
    }

    // Read from serial control port - read or command port control
    public byte ReadSerialPort_Control(byte port)
    {
        ref serParams sp1p = ref getSerialParams(port);
        byte value = 0x00;

        switch (sp1p.regPtr)
        {
            case 0:   // Status
                // Status always has bits 2, 4 and 5 set, and bit 0 shows whether a received
                // character is waiting.
                value = (byte)(0x34 | ((sp1p.rxa != false) ? 0x01 : 0x00));
                break;
            case 1:   // Currently unsupported
                value = 0x01;
                break;
            case 2:  // Int vector
                value = this.intVector;
                break;
        }
        // Each control read resets the pointer, so register 1 or 2 can only be read once after
        // selecting it.
        sp1p.regPtr = 0x00;    // back to reg 0
        return value;
    }

    // New character available 
    private void charAvailable(int port)
    {
        ref serParams sp1p = ref (port == 0 ? ref serAParams : ref serBParams);

        sp1p.rxa = true;
        if (sp1p.sav)
            this.intVector = (byte)((this.intVector & 0xF1) | (port == 1 ? 0x00 : 8) | 4);
        // If interrupts enabled then interrupt
        switch (sp1p.rxi)
        {
            case rxiType.RXI_FIRST:
                // Only the first character since the last reset interrupts.
                if (sp1p.newChar == false)
                {
                    z80cpu.regs.InterruptData = (new List<byte>() { intVector });
                    z80cpu.SetIrqFlag(IrqType.IRQ);
                }
                break;
            case rxiType.RXI_ALL_PAR_CHANGE_VEC:
            case rxiType.RXI_ALL_PAR_DONT_CHANGE_VEC:
                z80cpu.regs.InterruptData = (new List<byte>() { intVector});
                z80cpu.SetIrqFlag(IrqType.IRQ);
                break;
        }
        sp1p.newChar = true;

    }

    public void recalcBaud(int ctc0, int ctc1, int ctc2)
    {
        if (ctc0 != 0)
        {
            // st28b chooses whether channel B is clocked by counter 2 or counter 1.
            int actctc = st28b ? ctc2 : ctc1;  // pre-select active C/T 
            if (actctc != 0 && serAParams.clkDiv != 0 && serBParams.clkDiv != 0)
            {
                // The baud rate is a 4 MHz clock divided by the counter value and the clock
                // divisor; a counter of 13 with divisor 16 gives 19230.
                serAParams.baud = 4000000 / ctc0 / serAParams.clkDiv;
                serBParams.baud = 4000000 / (st28b ? ctc2 : ctc1) / serBParams.clkDiv;
                SetSerialParameters(serAParams, serBParams);
            }
        }
    }
    // Recalc baud information for USART given new counter value
    public void recalcBaud()
    {
        // The values come from readCtc, which returns the remaining down-count, not the programmed
        // period.
        int ctc0 = ctc.readCtc(0);
        int ctc1 = ctc.readCtc(1);
        int ctc2 = ctc.readCtc(2);
        recalcBaud(ctc0, ctc1, ctc2);
    }

    ref serParams getSerialParams(byte port)
    {
        if (port == 0)
        {
            return ref serAParams;
        }
        return ref serBParams;
    }

}
