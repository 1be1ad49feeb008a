/*
 * Holds one user's record as UserFile reads and writes it, plus eight UserFriend slots. Each slot
 * is a 16-bit word of access flags with a user index in the low byte.
 */
namespace Emulated.Utilities.ND.FileSystem.FSElement
{
    public class UserEntry
    {
        public byte UF { get; internal set; }

        public byte EnterCount { get; internal set; }

        public string? UserName { get; set; }

        public ushort Password { get; set; }

        public uint DateCreated { get; set; }

        public uint LastDateEntered { get; set; }

        public uint PagesReserved { get; set; }

        public uint PagesUsed { get; set; }

        public byte UserIndex { get; set; }

        public byte DirectoryIndex { get; internal set; }

        public ushort DefaultFileAccess { get; internal set; } = 0x4FF;

        public UserFriend[] userFriends;
        /// <summary>
        /// All eight slots are created up front so UserFile can fill and write each one without
        /// null checks.
        /// </summary>
        public UserEntry()
        {
            userFriends = new UserFriend[8];
            for (int i = 0; i < 8; i++)
            {
                userFriends[i] = new UserFriend();
            }
        }

        internal void SetName(string username)
        {
            // Stored uppercased and trimmed.
            UserName = username.ToUpper().Trim();
        }
    }
    public class UserFriend
    {
        public ushort Bits { get; internal set; }

        /// <summary>
        /// Example: Bits 0x8305 is a used entry with write and read access for user 5.
        /// </summary>
        public bool EntryUsed { get { return (Bits & 0x8000) != 0; } }

        public bool DirectoryAccess { get { return (Bits & 0x1000) != 0; } }

        public bool CommonAccess { get { return (Bits & 0x0800) != 0; } }

        public bool AppendAccess { get { return (Bits & 0x0400) != 0; } }

        public bool WriteAccess { get { return (Bits & 0x0200) != 0; } }

        public bool ReadAccess { get { return (Bits & 0x0100) != 0; } }

        public ushort UserIndex { get { return (ushort)(Bits & 0xff); } }

        public void Initialize(ushort bits)
        {
            Bits = bits;
        }
    }
}
