/*
 * Holds one key press: a key code, an optional modifier key and a flag, set only through the
 * three-argument constructor, that turns off shift. MapChar2KeyEvent turns a character into such
 * an event, using the digit or punctuation key with L_SHIFT for shifted symbols. It covers
 * newline, space, punctuation, digits and upper-case letters only; every other character gives
 * null.
 */
using Emulated.HW.Peripherals.Keyboard;

namespace Emulated.HW.Peripherals.Keyboard
{
    public class KeyEvent

    {
        KeyID keycode;
        KeyID? modifier;
        /// <summary>
        /// False unless given through the three-argument constructor; no mapping below sets it.
        /// </summary>
        bool disable_shift;
        public KeyEvent(KeyID k)
        {
            keycode = k;
            modifier = null;
            disable_shift = false;

        }
        public KeyEvent(KeyID k, KeyID m, bool ds = false)
        {
            keycode = k;
            modifier = m;
            disable_shift = ds;
        }

        /// <summary>
        /// Returns null for any character without a case, including lower-case letters.
        /// </summary>
        private KeyEvent? MapChar2KeyEvent(char c)
        {
            switch (c)
            {
                case '\n': // return line
                    return new KeyEvent(KeyID.RETURN);
                case ' ':
                    return new KeyEvent(KeyID.SPACE);
                case '!':
                    // Shifted digits: '!' to ')' map to N_1 to N_9 with left shift, so '"' becomes
                    // N_2 plus L_SHIFT.
                    return new KeyEvent(KeyID.N_1, KeyID.L_SHIFT);
                case '"':
                    return new KeyEvent(KeyID.N_2, KeyID.L_SHIFT);
                case '#':
                    return new KeyEvent(KeyID.N_3, KeyID.L_SHIFT);
                case '$':
                    return new KeyEvent(KeyID.N_4, KeyID.L_SHIFT);
                case '%':
                    return new KeyEvent(KeyID.N_5, KeyID.L_SHIFT);
                case '&':
                    return new KeyEvent(KeyID.N_6, KeyID.L_SHIFT);
                case '\'':
                    return new KeyEvent(KeyID.N_7, KeyID.L_SHIFT);
                case '(':
                    return new KeyEvent(KeyID.N_8, KeyID.L_SHIFT);
                case ')':
                    return new KeyEvent(KeyID.N_9, KeyID.L_SHIFT);
                case '*':
                    return new KeyEvent(KeyID.STAR);
                case '+':
                    return new KeyEvent(KeyID.PLUS);
                case ',':
                    return new KeyEvent(KeyID.COMMA);
                case '-':
                    return new KeyEvent(KeyID.MINUS);
                case '.':
                    return new KeyEvent(KeyID.PERIOD);
                case '/':
                    return new KeyEvent(KeyID.SLASH);
                case '0':
                    return new KeyEvent(KeyID.N_0);
                case '1':
                    return new KeyEvent(KeyID.N_1);
                case '2':
                    return new KeyEvent(KeyID.N_2);
                case '3':
                    return new KeyEvent(KeyID.N_3);
                case '4':
                    return new KeyEvent(KeyID.N_4);
                case '5':
                    return new KeyEvent(KeyID.N_5);
                case '6':
                    return new KeyEvent(KeyID.N_6);
                case '7':
                    return new KeyEvent(KeyID.N_7);
                case '8':
                    return new KeyEvent(KeyID.N_8);
                case '9':
                    return new KeyEvent(KeyID.N_9);
                case ':':
                    return new KeyEvent(KeyID.COLON);
                case ';':
                    return new KeyEvent(KeyID.SEMICOL);
                case '<':
                    // '<', '>' and '?' are the shifted forms of comma, period and slash; '*', '+',
                    // ':' and '@' have their own unshifted keys.
                    return new KeyEvent(KeyID.COMMA, KeyID.L_SHIFT);
                case '=':
                    return new KeyEvent(KeyID.EQUAL);
                case '>':
                    return new KeyEvent(KeyID.PERIOD, KeyID.L_SHIFT);
                case '?':
                    return new KeyEvent(KeyID.SLASH, KeyID.L_SHIFT);
                case '@':
                    return new KeyEvent(KeyID.AT);
                case 'A':
                    return new KeyEvent(KeyID.A);
                case 'B':
                    return new KeyEvent(KeyID.B);
                case 'C':
                    return new KeyEvent(KeyID.C);
                case 'D':
                    return new KeyEvent(KeyID.D);
                case 'E':
                    return new KeyEvent(KeyID.E);
                case 'F':
                    return new KeyEvent(KeyID.F);
                case 'G':
                    return new KeyEvent(KeyID.G);
                case 'H':
                    return new KeyEvent(KeyID.H);
                case 'I':
                    return new KeyEvent(KeyID.I);
                case 'J':
                    return new KeyEvent(KeyID.J);
                case 'K':
                    return new KeyEvent(KeyID.K);
                case 'L':
                    return new KeyEvent(KeyID.L);
                case 'M':
                    return new KeyEvent(KeyID.M);
                case 'N':
                    return new KeyEvent(KeyID.N);
                case 'O':
                    return new KeyEvent(KeyID.O);
                case 'P':
                    return new KeyEvent(KeyID.P);
                case 'Q':
                    return new KeyEvent(KeyID.Q);
                case 'R':
                    return new KeyEvent(KeyID.R);
                case 'S':
                    return new KeyEvent(KeyID.S);
                case 'T':
                    return new KeyEvent(KeyID.T);
                case 'U':
                    return new KeyEvent(KeyID.U);
                case 'V':
                    return new KeyEvent(KeyID.V);
                case 'W':
                    return new KeyEvent(KeyID.W);
                case 'X':
                    return new KeyEvent(KeyID.X);
                case 'Y':
                    return new KeyEvent(KeyID.Y);
                case 'Z':
                    return new KeyEvent(KeyID.Z);
                case '^':
                    return new KeyEvent(KeyID.EXP);
                default:

                    return null;
            }


        }
    }
}
