/*
 * Stores the four time-of-day bytes. Each read or write of a TOD offset goes straight to one byte
 * of abTime, from index 0 for tenths to 3 for hours, with no counting, latching or alarm checks in
 * the methods shown.
 */
namespace Emulated.HW.MOS.CIAv3;

class TODRegs
{
    internal byte bTODCounter;
    internal byte bStopFlag;
    internal byte bBufFlag;
    internal byte[] abTime = new byte[4];
    internal byte[] abBufTime = new byte[4];
    internal byte[] abAlarm = new byte[4];
    internal byte[] abTODFill = new byte[1];
    public TODRegs()
    {
    }
}

class TimeOfDay 
{
    internal void InitTOD()
    {
    }

    internal void ResetTOD() 
    {
    }

    internal void OnTODHigh()
    {
    }
    internal byte ReadTOD10ths()
    {
        return regs.abTime[0];
    }
    internal void WriteTOD10ths(byte bValue)
    {
        regs.abTime[0] = bValue;
    }
    internal byte ReadTODSec()
    {
        return regs.abTime[1];
    }
    internal void WriteTODSec(byte bValue)
    {
        regs.abTime[1] = bValue;
    }
    internal byte ReadTODMin()
    {
        return regs.abTime[2];
    }
    internal void WriteTODMin(byte bValue)
    {
        regs.abTime[2] = bValue;
    }
    internal byte ReadTODHr()
    {
        return regs.abTime[3];
    }
    internal void WriteTODHr(byte bValue)
    {
        regs.abTime[3] = bValue;        
    }

    /// <summary>
    /// Initialised with the instance, so it is set before any method runs even though it is
    /// declared last.
    /// </summary>
    TODRegs regs = new TODRegs();
}
