/*
 * Decodes the I/O page $D000-$DFFF into its chips by address page and passes CPU reads and writes
 * on to them. Cartridge IO1 and IO2 get first claim on each access. CIA1 port events are routed to
 * an attached keyboard matrix, so key and joystick state show up in the CIA1 port values. CIA2
 * port A writes set the VIC bank that C64Memory uses when it fetches for the VIC-II. Clock and
 * Reset fan out to the chips in a fixed order.
 */
using Emulated.HW.Common.IO;
using Emulated.HW.Memory;
using Emulated.HW.MOS.CIA;
using Emulated.HW.MOS.MMU;
using Emulated.HW.MOS.SID;
using Emulated.HW.MOS.VIC_II;
using EmulatedMachines.Commodore.C64.Cartridge.CartridgeCommon;
using SDL2;

namespace EmulatedMachines.Commodore.C128
{
    /// <summary>
    /// The I/O page $D000-$DFFF of the C64 and C128: VIC-II, SID, (C128) MMU, colour RAM, CIA1
    /// (keyboard and joysticks, on IRQ), CIA2 (VIC bank, on NMI) and IO1/IO2 of the cartridge port.
    /// </summary>
    public class CommodoreIODeviceMapping : IOMemoryBase
    {
        public MOS6569 VicII { get; }
        public MOS6581 Sid { get; }
        public MOS8722 MMU { get; }
        public ColorRAM ColorRam { get; }
        public MOS6526 Cia1 { get; }
        public MOS6526 Cia2 { get; }
        /// <summary>
        /// Null when no cartridge is inserted; Read and Write then skip the IO1/IO2 checks and go
        /// straight to the chips.
        /// </summary>
        public CartridgeBase Cartridge { get; set; }

        /// <summary>
        /// The 16K bank the VIC-II sees, from CIA2 port A bits 0 and 1 (inverted).
        /// </summary>
        public byte VicBank { get; private set; }

        /// <summary>
        /// Stays null until AttachKeyboard is called; both CIA1 port handlers return at once while
        /// it is null, leaving the CIA's own port value.
        /// </summary>
        Keyboard keyboard;

        // Joystick directions and fire sit in keyboard column 8, rows 0 to 4 (port 2 bits 0 to 4).
        const byte JoystickColumn = 8;

        /// <summary>
        /// bankMask only reaches the MMU, which exists only when isC128 is true; on a C64 the MMU
        /// stays null and FindDevice maps $D500 and $D600 to the SID.
        /// </summary>
        public CommodoreIODeviceMapping(uint start_address, uint length, bool isC128, MOS6510CpuPort cpuPort, byte bankMask) : base(start_address, length, "IO")
        {
            VicII = new MOS6569(0xD000, 0x400);
            Sid = new MOS6581(0xD400, 0x400);
            if (isC128)
            {
                MMU = new MOS8722(0xD500, 0x0C);
                MMU.SetMemBanks(bankMask);
            }
            ColorRam = new ColorRAM(0xD800, 0x400);
            Cia1 = new MOS6526(0xDC00, 0x100, DeviceType.CIA6526R1, false);
            Cia2 = new MOS6526(0xDD00, 0x100, DeviceType.CIA6526R1, true);
            // Only CIA1 reads and writes and CIA2 writes are hooked; CIA2 reads come from the chip
            // alone.
            Cia1.OnPortRead += Cia1_OnPortRead;
            Cia1.OnPortWrite += Cia1_OnPortWrite;
            Cia2.OnPortWrite += Cia2_OnPortWrite;
        }

        public void AttachKeyboard(Keyboard kbd)
        {
            keyboard = kbd;
        }

        /// <summary>
        /// Port A selects which matrix columns are driven and port B which rows, so a program may
        /// scan the matrix either way round.
        /// </summary>
        private void Cia1_OnPortWrite(PortType pt, byte value)
        {
            if (keyboard == null)
                return;
            if (pt == PortType.PORT_A)
                keyboard.SetKeyboardColumn(value);
            else
                keyboard.SetKeyboardRow(value);
        }

        /// <summary>
        /// Results are ANDed into the CIA's value, so a pressed key can only clear bits. Port B
        /// returns the rows of the selected columns; port A returns the columns of the selected
        /// rows plus the joystick column. For example, with no keys down, JOY_UP and JOY_FIRE
        /// pressed and value $FF, rows 0 and 4 clear bits 0 and 4 to give $EE.
        /// </summary>
        private void Cia1_OnPortRead(PortType pt, ref byte value)
        {
            if (keyboard == null)
                return;
            if (pt == PortType.PORT_B)
            {
                value &= keyboard.ReadKeyboardRow();
                return;
            }
            value &= keyboard.ReadKeyboardCol();
            for (byte row = 0; row < 5; row++)
            {
                if (keyboard.PressedKey(JoystickColumn, row) != 0)
                    value &= (byte)~(1 << row);
            }
        }

        /// <summary>
        /// Port B writes are ignored. The two low bits are inverted, so writing $97 (bits 11)
        /// selects bank 0 and $94 (bits 00) selects bank 3.
        /// </summary>
        private void Cia2_OnPortWrite(PortType pt, byte value)
        {
            if (pt == PortType.PORT_A)
                VicBank = (byte)(~value & 3);
        }

        /// <summary>
        /// The C64 matrix: column = CIA1 port A bit, row = CIA1 port B bit; keys are SDL key codes.
        /// </summary>
        public void InitializeKeyboardMapping(Keyboard kbd, bool isC128)
        {
            // Indexed [column, row]: each inner line is one column, so matrix[1, 7] is left Shift
            // at column 1, row 7.
            SDL.SDL_Keycode[,] matrix =
            {
                { SDL.SDL_Keycode.SDLK_BACKSPACE, SDL.SDL_Keycode.SDLK_RETURN, SDL.SDL_Keycode.SDLK_RIGHT, SDL.SDL_Keycode.SDLK_F7, SDL.SDL_Keycode.SDLK_F1, SDL.SDL_Keycode.SDLK_F3, SDL.SDL_Keycode.SDLK_F5, SDL.SDL_Keycode.SDLK_DOWN },
                { SDL.SDL_Keycode.SDLK_3, SDL.SDL_Keycode.SDLK_w, SDL.SDL_Keycode.SDLK_a, SDL.SDL_Keycode.SDLK_4, SDL.SDL_Keycode.SDLK_z, SDL.SDL_Keycode.SDLK_s, SDL.SDL_Keycode.SDLK_e, SDL.SDL_Keycode.SDLK_LSHIFT },
                { SDL.SDL_Keycode.SDLK_5, SDL.SDL_Keycode.SDLK_r, SDL.SDL_Keycode.SDLK_d, SDL.SDL_Keycode.SDLK_6, SDL.SDL_Keycode.SDLK_c, SDL.SDL_Keycode.SDLK_f, SDL.SDL_Keycode.SDLK_t, SDL.SDL_Keycode.SDLK_x },
                { SDL.SDL_Keycode.SDLK_7, SDL.SDL_Keycode.SDLK_y, SDL.SDL_Keycode.SDLK_g, SDL.SDL_Keycode.SDLK_8, SDL.SDL_Keycode.SDLK_b, SDL.SDL_Keycode.SDLK_h, SDL.SDL_Keycode.SDLK_u, SDL.SDL_Keycode.SDLK_v },
                { SDL.SDL_Keycode.SDLK_9, SDL.SDL_Keycode.SDLK_i, SDL.SDL_Keycode.SDLK_j, SDL.SDL_Keycode.SDLK_0, SDL.SDL_Keycode.SDLK_m, SDL.SDL_Keycode.SDLK_k, SDL.SDL_Keycode.SDLK_o, SDL.SDL_Keycode.SDLK_n },
                { SDL.SDL_Keycode.SDLK_PLUS, SDL.SDL_Keycode.SDLK_p, SDL.SDL_Keycode.SDLK_l, SDL.SDL_Keycode.SDLK_MINUS, SDL.SDL_Keycode.SDLK_PERIOD, SDL.SDL_Keycode.SDLK_SEMICOLON, SDL.SDL_Keycode.SDLK_LEFTBRACKET, SDL.SDL_Keycode.SDLK_COMMA },
                { SDL.SDL_Keycode.SDLK_BACKSLASH, SDL.SDL_Keycode.SDLK_RIGHTBRACKET, SDL.SDL_Keycode.SDLK_QUOTE, SDL.SDL_Keycode.SDLK_HOME, SDL.SDL_Keycode.SDLK_RSHIFT, SDL.SDL_Keycode.SDLK_EQUALS, SDL.SDL_Keycode.SDLK_DELETE, SDL.SDL_Keycode.SDLK_SLASH },
                { SDL.SDL_Keycode.SDLK_1, SDL.SDL_Keycode.SDLK_BACKQUOTE, SDL.SDL_Keycode.SDLK_TAB, SDL.SDL_Keycode.SDLK_2, SDL.SDL_Keycode.SDLK_SPACE, SDL.SDL_Keycode.SDLK_LCTRL, SDL.SDL_Keycode.SDLK_q, SDL.SDL_Keycode.SDLK_ESCAPE },
            };
            for (byte col = 0; col < 8; col++)
            {
                for (byte row = 0; row < 8; row++)
                {
                    // No character is given, so these keys are known only by matrix position and
                    // SDL code.
                    kbd.AddKey(col, row, (int)matrix[col, row], (char)0);
                }
            }
            Emulated.HW.Peripherals.Keyboard.KeyID[] joystick =
            {
                Emulated.HW.Peripherals.Keyboard.KeyID.JOY_UP, Emulated.HW.Peripherals.Keyboard.KeyID.JOY_DOWN,
                Emulated.HW.Peripherals.Keyboard.KeyID.JOY_LEFT, Emulated.HW.Peripherals.Keyboard.KeyID.JOY_RIGHT,
                Emulated.HW.Peripherals.Keyboard.KeyID.JOY_FIRE,
            };
            // Joystick entries use column 8, which the 8-column loop above never reaches, so they
            // cannot collide with keyboard keys.
            for (byte row = 0; row < joystick.Length; row++)
            {
                kbd.AddKey(JoystickColumn, row, (int)joystick[row], (char)0);
            }
        }

        public string GetIOMemoryName(ushort address)
        {
            // Pages with no device, such as $DE00 and $DF00, are named "IO".
            return FindDevice(address)?.MemoryName ?? "IO";
        }

        /// <summary>
        /// Only bits 8-15 choose the device, so each chip answers at every address of its pages.
        /// The VIC-II is seen throughout $D000-$D3FF, and the SID throughout $D400-$D7FF except
        /// where the MMU takes over.
        /// </summary>
        private MemoryBase FindDevice(uint address)
        {
            switch (address & 0xFF00)
            {
                case 0xD000:
                case 0xD100:
                case 0xD200:
                case 0xD300:
                    return VicII;
                case 0xD400:
                    return Sid;
                case 0xD500:
                    return MMU ?? (MemoryBase)Sid;
                case 0xD600:
                    // No VDC yet; the C64 sees the SID mirrored here.
                    return MMU == null ? Sid : null;
                case 0xD700:
                    return Sid;
                case 0xDC00:
                    return Cia1;
                case 0xDD00:
                    return Cia2;
                case 0xDE00:
                case 0xDF00:
                    return null;
            }
            // Pages without a case, $D800-$DBFF within this range, fall through to the 1K colour
            // RAM.
            return ColorRam;
        }

        public override byte Read(uint address)
        {
            // IO1 is checked before IO2, and both before the chips, so a cartridge that claims an
            // address hides any chip there.
            if (Cartridge != null && Cartridge.AddressInIO1((ushort)address))
                return Cartridge.ReadIO1((ushort)address);
            if (Cartridge != null && Cartridge.AddressInIO2((ushort)address))
                return Cartridge.ReadIO2((ushort)address);
            MemoryBase device = FindDevice(address);
            // Pages with no device read $FF.
            if (device == null)
                return 0xFF;
            // The address is folded to 10 bits and rebased at $D800, so colour RAM always gets
            // $D800-$DBFF. Outside VIC mode the upper nibble reads as ones, e.g. stored $0E reads
            // $FE. C64Memory turns VIC mode on around its fetch to get the byte as stored.
            if (device == ColorRam)
            {
                // Colour RAM is 4 bits wide; the CPU sees the open upper nibble set.
                byte color = ColorRam.Read(0xD800 + (address & 0x3FF));
                return _isInVicMode ? color : (byte)(color | 0xF0);
            }
            return device.Read(address);
        }

        public override void Write(uint address, byte value)
        {
            if (Cartridge != null && Cartridge.AddressInIO1((ushort)address))
            {
                Cartridge.WriteIO1((ushort)address, value);
                return;
            }
            if (Cartridge != null && Cartridge.AddressInIO2((ushort)address))
            {
                Cartridge.WriteIO2((ushort)address, value);
                return;
            }
            // Writes to pages with no device are dropped by the null-conditional call; colour RAM
            // takes the whole byte.
            MemoryBase device = FindDevice(address);
            if (device == ColorRam)
                ColorRam.Write(0xD800 + (address & 0x3FF), value);
            else
                device?.Write(address, value);
        }

        /// <summary>
        /// All four chips write into the same InterruptInfo each cycle, so any of them can raise
        /// IRQ, NMI, Vsync or a sound sample for the caller to read afterwards.
        /// </summary>
        public override void Clock(InterruptInfo ii)
        {
            VicII.Clock(ii);
            Sid.Clock(ii);
            Cia1.Clock(ii);
            Cia2.Clock(ii);
        }

        /// <summary>
        /// VicBank goes back to 0 until CIA2 port A is written again; the MMU is reset only when
        /// present.
        /// </summary>
        public override void Reset()
        {
            VicII.Reset();
            Sid.Reset();
            MMU?.Reset();
            Cia1.Reset();
            Cia2.Reset();
            VicBank = 0;
        }
    }
}
