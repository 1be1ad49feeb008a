namespace Emulated.HW.Peripherals.Keyboard
{
    /// <summary>
    /// Values below 0x100 look like row times 16 plus column, e.g. N_3 = 16 is row 1 column 0 and Q
    /// = 118 is row 7 column 6; keys from 0x100 up follow the same layout in a second group.
    /// </summary>
    public enum KeyID
    {
        INST_DEL = 0,
        RETURN = 1,
        CRSR_LR = 2,
        F7 = 3,
        F1 = 4,
        F3 = 5,
        F5 = 6,
        CRSR_UD = 7,
        N_3 = 16,
        W = 17,
        A = 18,
        N_4 = 19,
        Z = 20,
        S = 21,
        E = 22,
        L_SHIFT = 23,
        N_5 = 32,
        R = 33,
        D = 34,
        N_6 = 35,
        C = 36,
        F = 37,
        T = 38,
        X = 39,
        N_7 = 48,
        Y = 49,
        G = 50,
        N_8 = 51,
        B = 52,
        H = 53,
        U = 54,
        V = 55,
        N_9 = 64,
        I = 65,
        J = 66,
        N_0 = 67,
        M = 68,
        K = 69,
        O = 70,
        N = 71,
        PLUS = 80,
        P = 81,
        L = 82,
        MINUS = 83,
        PERIOD = 84,
        COLON = 85,
        AT = 86,
        COMMA = 87,
        LIRA = 96,
        STAR = 97,
        SEMICOL = 98,
        CLR_HOME = 99,
        R_SHIFT = 100,
        EQUAL = 101,
        EXP = 102,
        SLASH = 103,
        N_1 = 112,
        L_ARROW = 113,
        CTRL = 114,
        N_2 = 115,
        SPACE = 116,
        CommodoreKey = 117,
        Q = 118,
        RUN_STOP = 119,
        HELP = 0x0100,
        KEYPAD_N_8 = 0x0101,
        KEYPAD_N_5 = 0x0102,
        TAB = 0x0103,
        KEYPAD_N_2 = 0x0104,
        KEYPAD_N_4 = 0x0105,
        KEYPAD_N_7 = 0x0106,
        KEYPAD_N_1 = 0x0107,
        ESC = 0x0110,
        KEYPAD_PLUS = 0x0111,
        KEYPAD_MINUS = 0x0112,
        LINE_FEED = 0x0113,
        KEYPAD_ENTER = 0x0114,
        KEYPAD_N_6 = 0x0115,
        KEYPAD_N_9 = 0x0116,
        KEYPAD_N_3 = 0x0117,
        ALT = 0x0120,
        KEYPAD_N_0 = 0x0121,
        KEYPAD_DOT = 0x0122,
        KEYPAD_UP = 0x0123,
        KEYPAD_DOWN = 0x0124,
        KEYPAD_LEFT = 0x0125,
        KEYPAD_RIGHT = 0x0126,
        NO_SCROLL = 0x0127,
        _40_80 = 0x0128,
        CAPS_LOCK = 0x0129,
        /// <summary>
        /// RESTORE is 0xFF, placed between the two grouped ranges.
        /// </summary>
        RESTORE = 0xFF,

        /// <summary>
        /// Joystick keys start at 0x300 and take 0x301 to 0x304 implicitly, clear of the keyboard
        /// codes.
        /// </summary>
        JOY_UP = 0x300,
        JOY_DOWN,
        JOY_LEFT,
        JOY_RIGHT,
        JOY_FIRE,

        /// <summary>
        /// Used for a key that matches no other member.
        /// </summary>
        UNKNOWN = 0xFFFF
    }
}
