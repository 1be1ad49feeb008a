/*
 * Collects command bytes one at a time in a memory stream, with len counting them, and hands the
 * collected text back as ASCII. Strip0x0D trims a trailing carriage return before the stream is
 * read.
 */
using System;
using System.Linq;
using System.Text;

namespace Emulated.HW.IEC
{
    // This is the buffer inside the device to store the received command data
    // it could be directory or filename request or such like.
    class CommandBuffer
    {
        System.IO.MemoryStream mem = new System.IO.MemoryStream();

        int len = 0;
        public void Add(Byte c)
        {
            mem.WriteByte(c);
            len++;
        }

        public void Clear()
        {
            mem.Seek(0, System.IO.SeekOrigin.Begin);
            mem.SetLength(0);
            len = 0;
        }

        public string GetCommand()
        {
            return Encoding.ASCII.GetString(mem.ToArray());
        }

        public void Strip0x0D()
        {

            try
            {
                if (len > 0)
                {
                    byte[] memarr = mem.ToArray();
                    // A CR at the end, or just before a final byte, cuts len so the rewrite drops
                    // it: "LOAD\r" (5 bytes) keeps 4. Any exception here sets len to 0.
                    if (memarr[len - 1] == 0x0D)
                    {
                        len--;
                    } else if (memarr[len-2] == 0x0D)
                    {
                        len -= 2;
                    }
                    mem.Seek(0, System.IO.SeekOrigin.Begin);
                    mem.SetLength(0);
                    mem.Write(memarr, 0, len);
                }
            } catch ( Exception )
            {
                len = 0;
            }
        }
    }
}
