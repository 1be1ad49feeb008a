/*
 * Holds all shared chip state and runs the per-cycle timer and interrupt logic. dwDelay acts as a
 * pipeline: each OnClockC acts on its bits, then shifts it left by one, clears a fixed set of bits
 * and ORs in dwFeed. A request placed in one bit therefore takes effect a call or more later in a
 * higher bit. Control-register and mask writes set bits in dwDelay and dwFeed, and ReadICR clears
 * the pending interrupt state. A low Int output is what the chip reports as an interrupt.
 */
namespace Emulated.HW.MOS.CIAv3;

class State
{
    internal bool irqIsNMI;
    internal DeviceType deviceType;

    internal Port portA;
    internal Port portB;
    internal Timer timerA;
    internal Timer timerB;
    internal TimeOfDay timeOfDay;
    internal Serial serial;

    internal Line PC = new Line();
    internal Line TOD = new Line();
    internal Line Flag = new Line();
    internal Line CNT = new Line();
    internal Line Int = new Line();
    /// <summary>
    /// Bits used below: 0x08/0x80 count timer A/B, 0x04/0x40 allow their underflow, 0x0200/0x0800
    /// reload them, and 0x020000 pulls Int low.
    /// </summary>
    internal uint dwDelay;
    internal uint dwFeed;
    internal byte  bCRA;
    internal byte  bCRB;
    internal byte  bICR;
    internal byte  bIMR;
    /// <summary>
    /// Bit 6 or 7 set means timer A or B drives that port B pin; bPB67TimerOut holds the levels,
    /// and bPB67Toggle flips on each underflow.
    /// </summary>
    internal byte  bPB67TimerMode;
    internal byte  bPB67TimerOut;
    internal byte  bPB67Toggle;
    internal byte[] abControlFill = new byte[1];
    internal CIATimer PCNextClock = new CIATimer();
    internal CIATimer TimerIdle = new CIATimer();

    bool bIsIdle;
    const bool gfAllowIdle = false;
    const int giIdleThreshold = 4;


    public State()
    {
        portA = new Port(this, PortType.PORT_A);
        portB = new Port(this, PortType.PORT_B);
        timerA = new Timer(this, TimerType.TIMER_A);
        timerB = new Timer(this, TimerType.TIMER_B);
        timeOfDay = new TimeOfDay();
        serial = new Serial();
    }

    /// <summary>
    /// Int is raised only if it is low, so a reset with no pending interrupt leaves the line alone.
    /// </summary>
    internal void Reset()
    {
        dwDelay = 0;
        dwFeed = 0;
        bCRA = 0;
        bCRB = 0;
        bICR = 0;
        bIMR = 0;
        bPB67TimerMode = 0;
        bPB67TimerOut = 0;
        bPB67Toggle = 0;
        if (Int.IsOutputLow())
            Int.SetOutputHigh();
    }
    
    /// <summary>
    /// While idle, the cycles TimerIdle counted are added to each timer whose count bit is set,
    /// then TimerIdle stops and the state becomes busy.
    /// </summary>
    internal void NewDelayOrFeed()
    {
        if (IsIdle())
        {
            if(TimerIdle.IsCounting())
            {
                int iTimeLapse = TimerIdle.ReadCounter();
                if((dwDelay & 8) != 0)
                    timerA.Counter += iTimeLapse;
                if ((dwDelay & 128) != 0)
                    timerB.Counter += iTimeLapse;
                TimerIdle.StopCounter();
            }
            SetBusy();
        }
    }
    internal bool IsIdle()
    {
        return bIsIdle;
    }
    internal void SetIdle()
    {
        bIsIdle = true;
    }
    internal void SetBusy()
    {
        bIsIdle = false;
    }

    void OnFlagLow() { bICR |= 0x10;}
    internal byte ReadCRA()
    {
        // Bit 4 always reads 0; e.g. a stored 0x11 reads 0x01.
        return (byte)(bCRA & ~0x10);
    }
    internal byte ReadCRB()
    {
        return (byte)(bCRB & ~0x10);
    }
    /// <summary>
    /// Fixed order per call: helper timers, timer A, timer B, pulse ends, port B refresh, Int, then
    /// the shift. A is handled before B so an A underflow can queue B's count.
    /// </summary>
    internal void OnClockC()
    {
        PCNextClock.Clock();
        TimerIdle.Clock();
        bool gfIOUpdate = false;
        if ((dwDelay & 0x08) != 0)
            timerA.Counter--;

        // The reload below runs in the same call, so the counter never stays at 0 after an
        // underflow.
        if (timerA.Counter == 0 && (dwDelay & 0x04) != 0)
        {
            bICR |= 0x01;
            // A masked-in source queues 0x010000; the shift turns it into 0x020000, which pulls
            // Int low on the next call.
            if ((bIMR & 0x01) != 0)
                dwDelay |= 0x010000;
            bPB67Toggle ^= 0x40;
            // In pulse mode (CRA bit 2 clear) the pin goes high and 0x001000 schedules its clear.
            // 0x002000 is cleared so an older clear pending in this call cannot drop the new pulse
            // at once.
            if ((bCRA & 0x02) != 0)
            {
                if ((bCRA & 0x04) == 0)
                {
                    bPB67TimerOut |= 0x40;
                    dwDelay |= 0x001000;
                    dwDelay &= ~0x002000u;
                }
                else
                    bPB67TimerOut ^= 0x40;
                gfIOUpdate = true;
            }
            // One-shot from either word stops timer A: the start bit and the count chain bits
            // 0x01-0x04 are cleared, along with their feed.
            if (((dwDelay | dwFeed) & 0x040000) != 0)
            {
                bCRA &= 0xfe;
                dwDelay &= ~0x07u;
                dwFeed &= ~0x01u;
            }
            // Reads as A || (B && C): CRB 0x41 always queues B's count, while 0x61 queues it only
            // with CNT high.
            if (((bCRB & 0x61) == 0x41) || (((bCRB & 0x61) == 0x61)) && CNT.IsInputHigh())
                dwDelay |= 0x20;
            dwDelay |= 0x0200;
        }
        if ((dwDelay & 0x0200) != 0)   {timerA.LoadLatch(); dwDelay &= ~0x04u;}

        if ((dwDelay & 0x80) != 0)
            timerB.Counter--;
        if (timerB.Counter == 0 && (dwDelay & 0x40) != 0)
        {
            bICR |= 0x02;
            if ((bIMR & 0x02) != 0)
                dwDelay |= 0x010000;
            bPB67Toggle ^= 0x80;
            if ((bCRB & 0x02) != 0)
            {
                if ((bCRB & 0x04) == 0)
                {
                    bPB67TimerOut |= 0x80;
                    dwDelay |= 0x004000;
                    dwDelay &= ~0x008000u;
                }
                else
                    bPB67TimerOut ^= 0x80;
                gfIOUpdate = true;
            }
            if (((dwDelay | dwFeed) & 0x080000) != 0)
            {
                bCRB &= 0xfe;
                dwDelay &= ~0x70u;
                dwFeed &= ~0x10u;
            }
            dwDelay |= 0x0800;
        }
        if ((dwDelay & 0x0800) != 0) { timerB.LoadLatch(); dwDelay &= ~0x40u; }

        if ((dwDelay & 0xA000) != 0)
        {
            if ((dwDelay & 0x2000) != 0)
                bPB67TimerOut = (byte)(bPB67TimerOut & ~0x40);
            if ((dwDelay & 0x8000) != 0)
                bPB67TimerOut = (byte)(bPB67TimerOut & ~0x80);
            gfIOUpdate = true;
        }
        if (gfIOUpdate)
            portB.RefreshOutput();

        if ((dwDelay & 0x020000) != 0 && Int.IsOutputHigh())
            Int.SetOutputLow();

        // e.g. after WriteCRA(0x01) sets 0x03 and feeds 0x01, successive calls give 0x07 and then
        // 0x0F, so timer A first decrements on the third call.
        dwDelay = ((dwDelay << 1) & ~0x1D5511u) | dwFeed;
    }
    /// <summary>
    /// Bit 7 shows whether Int was low. Reading raises Int, drops a queued assertion in 0x30000 and
    /// clears all flags.
    /// </summary>
    internal byte ReadICR()
    {
        byte outByte = bICR;
        if (Int.IsOutputLow())
        {
            outByte |= 0x80;
            Int.SetOutputHigh();
        }
        dwDelay &= ~0x30000u;
        bICR = 0;
        return outByte;
    }
    internal bool HaveIRQ()
    {
        if (Int.IsOutputLow())
            return true;
        return false;
    }
    /// <summary>
    /// Turns a control write into pipeline bits: start without CNT feeds timer A's count chain, bit
    /// 3 feeds one-shot, bit 4 requests a reload, and bits 1-2 set how PB6 is driven.
    /// </summary>
    internal void WriteCRA(byte bValue)
    {
        uint dwOldD = dwDelay, dwOldF = dwFeed;
        bool gfIOUpdate = false;

        // e.g. 0x01 and 0x11 count cycles, while 0x21 (bit 5 set) clears the chain.
        if ((bValue & 0x21) == 0x01)
        {
            dwDelay |= 0x03;
            dwFeed |= 0x01;
        }
        else
        {
            dwDelay &= ~0x03u;
            dwFeed &= ~0x01u;
        }
        if ((bValue & 0x08) != 0)
            dwFeed |= 0x040000;
        else
            dwFeed &= ~0x040000u;
        if ((bValue & 0x10) != 0)
            dwDelay |= 0x0100;
        // On a stop-to-start change the toggle bit is set high; port B is refreshed only if toggle
        // output was already on and the bit was low.
        if ((bValue & 0x01) != 0 && (bCRA & 0x01) == 0)
        {
            if ((bCRA & 0x06) == 0x06 && (bPB67Toggle & 0x40) != 0x40)
                gfIOUpdate = true;
            bPB67Toggle |= 0x40;
        }

        if ((bValue & 0x06) != (bCRA & 0x06))
            gfIOUpdate = true;
        if ((bValue & 0x02) == 0)
            bPB67TimerMode = (byte)(bPB67TimerMode & ~0x40);
        else
        {
            bPB67TimerMode |= 0x40;
            if ((bValue & 0x04) == 0)
            {
                if ((dwDelay & 0x8000) == 0)
                    bPB67TimerOut = (byte)(bPB67TimerOut & ~0x40);
                else
                    bPB67TimerOut |= 0x40;
            }
            else
                bPB67TimerOut = (byte)((bPB67TimerOut & ~0x40) | (bPB67Toggle & 0x40));
        }

        if(gfIOUpdate)
            portB.RefreshOutput();
        // Stored last because the checks above compare against the old value.
        bCRA = bValue;

        // NewDelayOrFeed runs only if either word changed.
        if (dwDelay != dwOldD || dwFeed != dwOldF)
            NewDelayOrFeed();
    }
    /// <summary>
    /// Same scheme for timer B, with bits moved to its positions (0x10/0x30, 0x080000, 0x0400, PB7
    /// 0x80). The start test masks 0x61, so counting cycles needs bits 5 and 6 clear.
    /// </summary>
    internal void WriteCRB(byte bValue)
    {
        uint dwOldD = dwDelay, dwOldF = dwFeed;
        bool gfIOUpdate = false;

        if ((bValue & 0x61) == 0x01)
        {
            dwDelay |= 0x30;
            dwFeed |= 0x10;
        }
        else
        {
            dwDelay &= ~0x30u;
            dwFeed &= ~0x10u;
        }
        if ((bValue & 0x08) != 0)
            dwFeed |= 0x080000;
        else
            dwFeed &= ~0x080000u;
        if ((bValue & 0x10) != 0)
            dwDelay |= 0x0400;
        if ((bValue & 0x01) != 0 && (bCRB & 0x01) == 0)
        {
            if ((bCRB & 0x06) == 0x06 && (bPB67Toggle & 0x80) != 0x80)
                gfIOUpdate = true;
            bPB67Toggle |= 0x80;
        }
        if ((bValue & 0x06) != (bCRB & 0x06))
            gfIOUpdate = true;
        if ((bValue & 0x02) == 0)
            bPB67TimerMode = (byte)(bPB67TimerMode & ~0x80);
        else
        {
            bPB67TimerMode |= 0x80;
            if ((bValue & 0x04) == 0)
            {
                if ((dwDelay & 0x8000) == 0)
                    bPB67TimerOut = (byte)(bPB67TimerOut & ~0x80);
                else
                    bPB67TimerOut |= 0x80;
            }
            else
                bPB67TimerOut = (byte)((bPB67TimerOut & ~0x80) | (bPB67Toggle & 0x80));
        }

        if (gfIOUpdate)
            portB.RefreshOutput();
        bCRB = bValue;

        if (dwDelay != dwOldD || dwFeed != dwOldF)
            NewDelayOrFeed();
    }
    /// <summary>
    /// Bit 7 selects set or clear for mask bits 0-4; e.g. 0x81 enables timer A and 0x01 disables
    /// it.
    /// </summary>
    internal void WriteIMR(byte bValue)
    {
        if ((bValue & 0x80) != 0)
            bIMR |= (byte)(bValue & 0x1f);
        else
            bIMR &= (byte)~(bValue & 0x1f);

        // If an enabled source is already flagged and Int is high, 0x010000 is queued, so Int
        // drops on the second OnClockC after this.
        if ((bIMR & bICR) != 0 && !Int.IsOutputLow())
        {
            dwDelay |= 0x010000;
            NewDelayOrFeed();
        }
    }
}
