using System;
using System.Security.Cryptography;

namespace Emulated.HW.Common.Network
{
    /// <summary>
    /// Telnet command bytes (240–255) and option codes (below 240). They share one enum because
    /// both are single bytes in the stream.
    /// </summary>
    public enum TelnetOptionCode
    {
        SE = 240, // Sub-Negotiation End
        NOP = 241, // No Operation
        DataMark = 242, // Data Mark
        Break = 243, // Break
        InterruptProcess = 244, // Interrupt Process
        AbortOutput = 245, // Abort Output
        AreYouThere = 246, // Are You There
        EraseCharacter = 247, // Erase Character
        EraseLine = 248, // Erase Line
        GoAhead = 249, // Go Ahead
        SB = 250, // Sub-Negotiation Begin
        WILL = 251, // WILL 
        WONT = 252, // WONT
        DO = 253, // DO 
        DONT = 254, // DONT
        IAC = 255, // Interpret As Command
        ECHO = 1, // Echo
        LINEMODE = 34, // Line Mode
        NAWS = 31, // Negotiate About Window Size
        SGA = 3, // Suppress Go Ahead
        TTYPE = 24, // Terminal Type
        ENVIRON = 36, // Environment variables
        NEW_ENVIRON = 39, // New Environment Variables
    }
}
