/*
 * Holds the bytes a device sends to the host in a memory stream and serves them as an array cached
 * until the next change.
 */
using Emulated.HW.Common;
using System;
using System.Linq;
using System.Text;

namespace Emulated.HW.IEC
{
    class SendBuffer
    {
        System.IO.MemoryStream mem = new System.IO.MemoryStream();
        private Byte[] databuf;
        bool dirty = true;

        void Add(Byte c)
        {
            mem.WriteByte(c);
            dirty = true;
        }

        public void SetBuffer(Byte[] buffer)
        {
            Clear();
            if (buffer != null)
            {
                mem.Write(buffer, 0, buffer.Length);
            }
        }

        public void Clear()
        {
            mem.Seek(0, System.IO.SeekOrigin.Begin);
            mem.SetLength(0);
            dirty = true;
        }

        public string GetData()
        {
            return Encoding.ASCII.GetString(DataBuffer());
        }

        public byte[] DataBuffer()
        {
            // dirty is set by every write or clear, so ToArray runs once per change and repeated
            // calls return the same array instance.
            if (dirty)
            {
                databuf = mem.ToArray();
                dirty = false;
            }

            return databuf;
        }
    }
}
