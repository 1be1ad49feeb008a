using System;

namespace Emulated.HW.IEC
{
    // cbmdirent.h
    // cbmdirent.c

    class CbmDirEntry
    {
        /// <summary>
        /// The name array gets one extra byte for a terminating 0, so it holds 17 bytes.
        /// </summary>
        public const int CBM_NAME_LENGTH = 16;
        public const int TYPE_LENGTH = 3; /* length of a data type name */
        /// <summary>
        /// TYPE_MASK keeps the low 3 bits of a type value, and EXT_TYPE_MASK keeps the low 4.
        /// </summary>
        public const int TYPE_MASK = 0x07;
        public const int EXT_TYPE_MASK = 0x0F;
    }

    public class cbmdirent_t
    {
        private Byte typeflags;
        private UInt16 blocksize;
        private Byte remainder;
        private date_t date;
        private opstype_t opstype;
        // +1 for 0
        private Byte[] name = new Byte[CbmDirEntry.CBM_NAME_LENGTH + 1];


        class fat
        {
            private UInt32 cluster;
            /// <summary>
            /// This is 13 bytes: 8 name characters, a dot, 3 extension characters and a terminator.
            /// </summary>
            private Byte[] realname = new Byte[13]; /* 8+1+3+1 */
        }


        class dxx
        {
            private d64dh dh; //* ptr to containing directory */
        }

        class m2i
        {
            private UInt16 offset; /* I |  offset at target partition*/
                                   /* n|    for m2i & fsimage types */
        }

    }
}
