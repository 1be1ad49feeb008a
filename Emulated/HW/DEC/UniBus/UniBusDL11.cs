namespace Emulated.HW.DEC.UniBus;

using static Lib.Logger;
using static Lib.Numeric;

/// <summary>
/// DL11 serial line: keyboard input goes into the receiver buffer and characters written to the
/// transmit buffer go to the console or to OnTextOutput listeners.
/// </summary>
public class UniBusDL11 : UniBusDeviceBase
{
    private const uint DL11_Priority = 4; //default for DL11 is 4
    private const uint DL11_BASE = 4193600;
    private const uint DL11_MAX = 4193663;

    internal enum Register
    {
        ReceiverStatusRegister = 0,
        ReceiverBufferRegister = 1,
        TransmitterStatusRegister = 2,
        TransmitterBufferRegister = 3
    }
    private ushort _key_code;

    //--------------
    private bool _shift_pressed;
    private bool _ctrl_pressed;
    private bool _alt_pressed;

    //--------------

    //registers - placements refer from base register

    private const byte RCSR_DONE = 7;
    private const byte RCSR_INT_ENB = 6; //receiver

    private const byte XCSR_XMIT_RDY = 7;
    private const byte XCSR_XMIT_INT_ENB = 6;

    //-------------------
    public const uint TeleTypeBase = 4194160;

    public ushort TransmitInterruptVector;
    public const uint KL0 = 4193160;
    public const uint KL1 = 4193168;
    public const uint KL2 = 4193176;
    public const uint KL3 = 4193184;
    public const uint KL4 = 4193192;
    public const uint TTY1 = 4193600;
    public const uint TTY2 = 4193608;
    public const uint TTY3 = 4193616;
    public const uint TTY4 = 4193624;
    public const uint TTY5 = 4193632;
    public const uint TTY6 = 4193640;
    public const uint TTY7 = 4193648;

    public UniBusDL11(uint start_address = TTY1, uint length = 4 * 2, string name = "PDP DL11") :
        base(start_address, length, name)
    {
        InterruptPriority = (byte)DL11_Priority;

        // The console address gets vector 48 and unit 0. KL0 through KL4 and TTY1 through TTY7 get
        // units from 1 in steps of 8 bytes, with vectors 192 plus 8 per unit. Any other address
        // keeps vector 0 and unit 0 and only logs a warning.
        if (start_address == TeleTypeBase)
        {
            InterruptVector = 48;
            UnitID = 0;
        }
        else if (start_address is >= KL0 and <= KL4)
        {
            UnitID = ((start_address - KL0) >> 3) + 1; //KL0 is unit one, TTY1.
            InterruptVector = (ushort)(((UnitID - 1) * 8) + 192); //Unit 1 = start of list 0o300-0o307 (base + 8 vector)
        }
        else if (start_address > DL11_MAX || start_address < DL11_BASE)
        {
            if (IsLogEnabled(LogLevel.UniBus))
            {
                Log($"{MemoryName}: WARNING: DL11 Address outside normal {Num2Str(start_address, 4, false)}", LogLevel.UniBus);
            }
        }
        else
        {
            UnitID = ((start_address - DL11_BASE) >> 3) + 1; //TTY0 is unit one, TT1
            InterruptVector = (ushort)(((UnitID - 1) * 8) + 192); //Unit 1 = start of list 0o300-0o307 (base + 8 vector)
        }

        // Transmit uses the receive vector plus 4.
        TransmitInterruptVector = (ushort)(InterruptVector + 4); //only if address uses DL11 is this relevant

        Reset();
        CreateKeyboardMapping();
    }

    public uint UnitID { get; private set; }

    //--------

    internal void CreateKeyboardMapping()
    {
        // The map is an identity over 0 to 254. Key codes of 255 and above fall outside the array
        // and are caught in key_pressed.
        for (uint index = 0; index < 255; index++)
        {
            _key_conversion_map[index] = (byte)index;
        }
    }

    //--------------------

    private ushort[] _key_conversion_map = new ushort[255];

    //-----------------

    public override uint ReadW(uint address)
    {
        var register = (Register)MapAddressToRegister(address);

        switch (register)
        {
            case Register.ReceiverStatusRegister:

                return ReadRegisterW((uint)register);

            case Register.ReceiverBufferRegister:
                // Reading the buffer clears DONE, and that is what lets the next key in.
                ClearBit((uint)Register.ReceiverStatusRegister, RCSR_DONE); //reset ready flag to show keyboard key has been read

                return ReadRegisterW((uint)register);

            case Register.TransmitterStatusRegister:

                return ReadRegisterW((uint)register);

            case Register.TransmitterBufferRegister:

                return ReadRegisterW((uint)register);

            default:
                GenerateTrap(4, 16, address);

                return 0;
        }
    }

    public override void Reset()
    {
        _key_code = 0;
        _shift_pressed = false;
        _ctrl_pressed = false;
        _alt_pressed = false;

        ClearRegisters();
        SetBit((uint)Register.TransmitterStatusRegister, XCSR_XMIT_RDY);
    }

    public override bool WriteW(uint address, ushort value)
    {
        var register = (Register)MapAddressToRegister(address);

        switch (register)
        {
            case Register.ReceiverStatusRegister:
                var zold1 = IsBitSet((uint)register, RCSR_INT_ENB);
                // Only bit 6, interrupt enable, can be written; DONE and the other bits keep their
                // value.
                WriteRegisterW((uint)register, value, 0b1011_1111); //RO-only bits
                var znew1 = IsBitSet((uint)register, RCSR_INT_ENB);

                if (znew1 == zold1)
                {
                    break;
                }

                // Turning enable on raises an interrupt only when a key is already waiting;
                // turning it off withdraws any pending one.
                if (znew1)
                {
                    {
                        if (IsBitSet((uint)register, RCSR_DONE))
                        {
                            //only if key pressed raise interrupt, otherwise defer raising
                            GenerateInterrupt(InterruptVector, InterruptPriority, 5);
                        }
                    }
                }
                else
                {
                    ClearInterrupt(InterruptVector, InterruptPriority);
                }

                break;

            case Register.TransmitterStatusRegister:
                var zold = IsBitSet((uint)register, XCSR_XMIT_INT_ENB);
                // Bit 7, ready, is read-only, so software cannot change the transmitter state.
                WriteRegisterW((uint)register, value, 0b1000_0000); //RO-only bits
                var znew = IsBitSet((uint)register, XCSR_XMIT_INT_ENB);

                if (znew == zold)
                {
                    break;
                }

                if (znew)
                {
                    {
                        if (IsBitSet((uint)Register.TransmitterStatusRegister, XCSR_XMIT_RDY)) //if ready, raise interrupt
                        {
                            GenerateInterrupt(TransmitInterruptVector, InterruptPriority, 5);
                        }
                    }
                }
                else
                {
                    ClearInterrupt(TransmitInterruptVector, InterruptPriority);
                }

                break;

            case Register.TransmitterBufferRegister:
                WriteRegisterW((uint)register, value); //write as is

                //------now start data transmission to the line
                ClearBit((uint)Register.TransmitterStatusRegister, XCSR_XMIT_RDY); //transmitter not ready
                // Output is synchronous, so ready is clear only for the length of this call and is
                // always set again before the interrupt check.
                TransmitDataToConsole();
                SetBit((uint)Register.TransmitterStatusRegister, XCSR_XMIT_RDY); //transmitter is ready

                if (IsBitSet((uint)Register.TransmitterStatusRegister, XCSR_XMIT_INT_ENB))
                {
                    GenerateInterrupt(TransmitInterruptVector, InterruptPriority, 0);
                } //queue interrupt

                break;

            case Register.ReceiverBufferRegister:

                break; //read only register, write is ignored

            default:
                GenerateTrap(4, 16, address); //unknown register = bus error

                return false;
        }

        return true;
    }

    private void TransmitDataToConsole()
    {
        var register = Register.TransmitterBufferRegister;
        var value = ReadRegisterW((uint)register);

        //if data = BEL then ring the bell
        if ((value & 0b1111111) == 0b0000111)
        {
            if (GetDebuggerDestination() == LogDestination.Console)
            {
                Console.Beep();
            }
        }
        else
        {
            value &= 0x7f; // force only low 7 bits

            // After masking, only codes 8 to 126 are output; other control codes and DEL are
            // dropped.
            if (value is >= 8 and < 127)
            {
                //only pass 7 bit valid characters

                if (OnTextOutput != null)
                {
                    OnTextOutput(UnitID, (char)value); //allows other devices to register for text output. Test case TU58
                }
                else
                {
                    //otherwise display as normal
                    DbgC($"{(char)value}"); //log it
                    LogC($"{(char)value}", LogLevel.UniBus); //send it to the console
                }
            }
        }
    }

    public delegate void TextOutput(uint UnitID, char out_char);

    //--------------

    public event TextOutput OnTextOutput;

    //------------- from keyboard

    /// <summary>
    ///     Called by external window handler to push key board scan code download to the emulator
    ///     No scan codes are available for upper case letters, so need to detect shift state too
    /// </summary>
    public void key_pressed(int keycode, bool keyDown)
    {
        //----update ctrl, alt & shift flags
        switch (keycode)
        {
            // Shift and the 1111 code only update the flags, down and up, and return; they never
            // reach the receiver.
            case 0x400000e1:

            {
                _shift_pressed = keyDown;

                return;
            }

            case 1111: //ctrl alt
                _alt_pressed = keyDown;

                return;

            case 0x400000e5:
                _shift_pressed = keyDown;

                return;
        }

        if (!keyDown)
        {
            return;
        } //ignore other key ups

        //----now process other keys
        try
        {
            _key_code = _key_conversion_map[keycode];
            // The key codes of letters are lower case; Shift makes them upper case.
            if (_shift_pressed && _key_code >= 'a' && _key_code <= 'z')
            {
                _key_code -= 0x20;
            }
        }
        catch (Exception)
        {
            _key_code = 0;
        }

        // _key_code is unsigned, so this test always passes.
        if (_key_code >= 0)
        {
            //If last character still waiting to be read, then rx queue overflow, so ignore
            if (IsBitSet((uint)Register.ReceiverStatusRegister, RCSR_DONE))
            {
                return;
            } //if key waiting then ignore key

            WriteRegisterW((uint)Register.ReceiverBufferRegister, _key_code); //write key value to receiver buffer
            SetBit((uint)Register.ReceiverStatusRegister, RCSR_DONE); //set receiver ready

            if (IsBitSet((uint)Register.ReceiverStatusRegister, RCSR_INT_ENB))
            {
                GenerateInterrupt(InterruptVector, InterruptPriority, 0);
            } //if ext_int_enb then queue up the interrupt - RSX bug fixed
        }
    }
}
