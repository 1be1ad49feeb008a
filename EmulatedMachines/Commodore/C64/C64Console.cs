namespace EmulatedMachines.Commodore.C64
{
    /// <summary>
    /// The host console as the KERNAL's screen and keyboard: CHROUT, CHRIN, GETIN and STOP.
    /// PETSCII 13 is the line end; shifted letters ($C1-$DA) print as capitals.
    /// </summary>
    public class C64Console
    {
        public void WriteChar(char c)
        {
            if (c == 13)
                System.Console.WriteLine();
            else if (c >= 0xC1 && c <= 0xDA)
                System.Console.Write((char)(c - 0x80));
            else if (c >= 32 && c < 127)
                System.Console.Write(c);
        }

        /// <summary>
        /// Waits for a character of a line; the line end reads as 13.
        /// </summary>
        public byte ReadChar()
        {
            int c = System.Console.Read();
            if (c == '\r')
                c = System.Console.Read();
            if (c < 0 || c == '\n')
                return 13;
            return (byte)char.ToUpperInvariant((char)c);
        }

        /// <summary>
        /// A key if one is waiting, else 0.
        /// </summary>
        public byte GetIn()
        {
            if (System.Console.IsInputRedirected || !System.Console.KeyAvailable)
                return 0;
            System.ConsoleKeyInfo key = System.Console.ReadKey(true);
            if (key.Key == System.ConsoleKey.Enter)
                return 13;
            return (byte)char.ToUpperInvariant(key.KeyChar);
        }

        /// <summary>
        /// True when the waiting key is Esc (RUN/STOP); the key is used up either way.
        /// </summary>
        public bool CheckStop()
        {
            if (System.Console.IsInputRedirected || !System.Console.KeyAvailable)
                return false;
            if (System.Console.ReadKey(true).Key == System.ConsoleKey.Escape)
                return true;
            return false;
        }
    }
}
