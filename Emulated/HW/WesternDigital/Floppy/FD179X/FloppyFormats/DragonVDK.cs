/*
 * Reads the header of a VDK disk image from a stream, byte by byte in order, and leaves the stream
 * just after the disk name. Initialize returns false on a wrong magic number, a
 * backwards-compatibility version above 0x10, any compression, or an exception from the stream;
 * otherwise it fills the fields and returns true.
 */
using Emulated.Lib;
using System;

namespace Emulated.HW.WesternDigital.Floppy.FD179X.FloppyFormats;

class DragonVDK
{
    const ushort VDKMagic = 0x6B64;

    internal ushort Magic;
    internal ushort Header_size;
    internal byte Version;
    internal byte Backwards_compatibility_version;
    internal byte Identity_of_file_source;
    internal byte Version_of_file_source;
    internal byte Number_of_tracks;
    internal byte Number_of_sides;
    internal byte Flags;
    internal byte Compression_flags;
    internal byte Name_length;

    /// <summary>
    /// Bit 0 of the flags byte marks the image as write-protected.
    /// </summary>
    public bool WriteProtected => (Flags & 0x1) != 0;

    internal string Name = string.Empty;

    internal bool Initialize(System.IO.Stream fs)
    {
        try
        {
            // Two bytes, low byte first. At end of stream ReadByte gives -1, so the value becomes
            // 0xFFFF and fails the magic check.
            Magic = (ushort)(fs.ReadByte() | (fs.ReadByte() << 8));
            if (Magic != VDKMagic)
            {
                Logger.Log("Wrong VDK magic", Logger.LogLevel.error);
                return false;
            }

            Header_size = (ushort)(fs.ReadByte() | (fs.ReadByte() << 8));
            Version = (byte)fs.ReadByte();
            Backwards_compatibility_version = (byte)fs.ReadByte();
            if (Backwards_compatibility_version > 0x10)
            {
                Logger.Log($"VDK backwards compability version {Backwards_compatibility_version} not supported", Logger.LogLevel.error);
                return false;
            }

            Identity_of_file_source = (byte)fs.ReadByte();
            Version_of_file_source = (byte)fs.ReadByte();
            Number_of_tracks = (byte)fs.ReadByte();
            Number_of_sides = (byte)fs.ReadByte();
            Flags = (byte)fs.ReadByte();
            Compression_flags = (byte)fs.ReadByte();
            // The byte is split: bits 3-7 hold the name length (0-31) and bits 0-2 the
            // compression, so 0x18 gives a 3-character name and no compression.
            Name_length = (byte)(Compression_flags >> 3);
            Compression_flags &= 0x7;
            if (Compression_flags != 0)
            {
                Logger.Log("Compressed VDK not supported", Logger.LogLevel.error);
                return false;
            }

            if (Name_length > 0)
            {
                int i = Name_length;
                Name = string.Empty;
                // Reads Name_length bytes; with a length of 3 it reads 3 characters.
                while (i > 0)
                {
                    // Each byte becomes one char, without any text decoding.
                    Name += ((char)fs.ReadByte()).ToString();
                    i--;
                }
            }

            return true;
        }
        catch (Exception)
        {
        }

        // Reached only after an exception while reading.
        return false;
    }
}
