using System;
using System.Linq;
using System.Text;

namespace Emulated.HW.IEC
{
    // This is the buffer inside the device to store the data read from 
    // the host, for example a name when saveing a file, or headerinfo 
    // for subsequent save
    class DataBuffer
    {
        System.IO.MemoryStream mem = new System.IO.MemoryStream();

        void Add(Byte c)
        {
            mem.WriteByte(c);
        }

        public void Clear()
        {
            mem.Seek(0, System.IO.SeekOrigin.Begin);
            mem.SetLength(0);
        }

        public string GetData()
        {
            return Encoding.ASCII.GetString(mem.ToArray());
        }

        public byte[] GetDataBuffer()
        {
            return mem.ToArray();
        }

        /// <summary>
        /// currentCommand is not used, so every received byte is appended.
        /// </summary>
        internal void Add(ATNCommands currentCommand, byte receivedData)
        {
            Add(receivedData);
        }
    }
}
