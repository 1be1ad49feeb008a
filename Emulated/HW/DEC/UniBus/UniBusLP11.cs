namespace Emulated.HW.DEC.UniBus;

using static Lib.Logger;

public class UniBusLP11 : UniBusDeviceBase
{
    private const ushort CSR_MASK = 0b1000_0000;

    internal enum Register
    {
        LinePrinterControlStatusRegister = 0,
        LinePrinterBuffer = 1
    }

    public UniBusLP11(uint start_address = 4194124,
        uint length = 4, string name = "LP11 Line Printer") : base(start_address, length, name)
    {
        InterruptPriority = 4;
        InterruptVector = 128;
        Reset();
    }

    public override uint ReadW(uint address)
    {
        var register = (Register)MapAddressToRegister(address);
        uint value = 0;

        switch (register)
        {
            case Register.LinePrinterControlStatusRegister:
                value = ReadRegisterW((uint)register);

                break;

            case Register.LinePrinterBuffer:
                value = ReadRegisterW((uint)register);

                break;

            default: //doesnt exist
                GenerateTrap(4, 16, address);

                return 0;
        }

        if (IsLogEnabled(LogLevel.UniBus))
        {
            Log($"{MemoryName}: Read from {register} value =0x{value:X4}", LogLevel.UniBus);
        }

        return value;
    }

    public override void Reset()
    {
        ClearRegisters();
        SetBit((uint)Register.LinePrinterControlStatusRegister, 7); //ready to accept character - xx
    }

    public override bool WriteW(uint address, ushort value)
    {
        var register = (Register)MapAddressToRegister(address);

        if (IsLogEnabled(LogLevel.UniBus))
        {
            Log($"{MemoryName}: Write to {register} value 0x{value:X4} ", LogLevel.UniBus);
        }

        switch (register)
        {
            case Register.LinePrinterControlStatusRegister:
                var zoldints = IsBitSet((uint)register, 6); //store old state to see if change
                // Bit 7 is kept, while software can set or clear interrupt enable (bit 6)
                // through this register.
                WriteRegisterW((uint)register, value, CSR_MASK);
                var znewints = IsBitSet((uint)register, 6);

                //act on new state change

                if (zoldints == znewints)
                {
                    break;
                }

                if (znewints == true)
                {
                    SetBit((uint)register, 7); //ready to accept character - only if upgoing signal  - xx
                    GenerateInterrupt();
                }
                else
                {
                    ClearInterrupt();
                }

                break;

            case Register.LinePrinterBuffer:
                // Only 7 bits are stored and printed; each character raises an interrupt if enable
                // is set, and ready is never cleared.
                value &= 0b0111_1111; //only low 7 bits recorded, high bit alwysy cleared
                WriteRegisterW((uint)register, value); //no mask, write it any way, as clear
                WriteTextOnPrinter((char)value); //prints character - xx

                if (IsBitSet((uint)Register.LinePrinterControlStatusRegister, 6))
                {
                    GenerateInterrupt();
                }

                break;

            default:
                GenerateTrap(4, 16, address);

                return false;
        }

        return true;
    }

    private void WriteTextOnPrinter(char value)
    {
        if (OnLinePrint != null)
        {
            OnLinePrint(value); //for emulator UI line printer redirect creations
        }
        else
        {
            if (IsLogEnabled(LogLevel.UniBus)) //default = log text to file
            {
                LogC($"{value}", LogLevel.UniBus);
            }
        }
    }

    public delegate void LinePrint(char printValue);

    public event LinePrint OnLinePrint;
}
