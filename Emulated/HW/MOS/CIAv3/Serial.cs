/*
 * Holds the serial register fields; ReadSDR returns 0 and WriteSDR stores nothing, so the SDR
 * offset reads 0 through the chip's Read.
 */
namespace Emulated.HW.MOS.CIAv3;

class SerialRegs
{
    internal byte loaded;
    internal byte sdr;
    internal byte sp;
    internal byte cnt;
    internal byte shift;
    internal byte serial;
    
    public SerialRegs()
    {
    }
}

class Serial
{
    SerialRegs regs = new SerialRegs();
    public Serial()
    {
    }

    internal void OnCNTHigh()
    {
    }

    internal void InitSDR()
    {
    }

    internal void ResetSDR()
    {
    }
    internal byte ReadSDR()
    {
        return 0;
    }
    internal void WriteSDR(byte bValue)
    {

    }
}
