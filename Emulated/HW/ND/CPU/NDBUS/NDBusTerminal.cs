/*
 * Emulates an ND-bus console terminal as eight word registers, mapping register numbers in Read
 * and Write onto a character queue, two interrupt-enable flags and an output event. AddInput
 * enqueues under a lock, and reading register 0 dequeues under the same lock. After each change
 * that can alter readiness, the input or output level is re-evaluated through SetInterruptStatus,
 * so the requested level follows the flags and the queue length.
 */
using System;
using System.Collections.Generic;

using Emulated.HW.Memory;
using Emulated.Lib;

namespace Emulated.HW.ND.CPU.NDBUS
{
    /// <summary>
    /// Console terminal: input on level 12 and output on level 10, eight registers from 0300 octal
    /// (the ones OPCOM reads and writes). Typed characters wait in a queue; written characters go
    /// out through OnTextOutput.
    /// </summary>
    public class NDBusTerminal : NDBusDeviceBase
    {
        internal enum Register
        {
            ReadInputData = 0,
            ReadInputStatus = 2,
            WriteInputControl = 3,
            WriteOutputData = 5,
            ReadOutputStatus = 6,
            WriteOutputControl = 7,
        }

        const byte InputLevel = 12;
        const byte OutputLevel = 10;

        public event TextOutput? OnTextOutput;

        readonly ushort terminalId;
        readonly Queue<char> input = new Queue<char>();
        bool inputInterruptEnabled;
        bool outputInterruptEnabled;

        /// <summary>
        /// Only thumbwheel 0 is accepted: base octal 300 is 192, so the eight registers cover 192
        /// to 199, and ident octal 44 is 36. The unit number in the name is thumbwheel + 1, which
        /// gives Terminal 1.
        /// </summary>
        public NDBusTerminal(byte thumbwheel, byte maxunits = 0) : base("Terminal", maxunits)
        {
            switch (thumbwheel)
            {
                case 0:
                    NDBusAddressBase = Convert.ToInt32("300", 8);
                    NDBusAddressLength = 8;
                    IdentCode = (UInt16)Convert.ToInt32("44", 8);
                    InterruptLevel = InputLevel;
                    break;
                default:
                    throw new Exception($"Unexpected thumbwheel code {thumbwheel} in {MemoryName}");
            }
            terminalId = (ushort)(thumbwheel + 1);
            SetMemoryName("Terminal " + terminalId);
        }

        public override void Reset()
        {
            // Subscribers to OnTextOutput are kept; the queue, both enable flags and InterruptBits
            // go back to zero.
            input.Clear();
            inputInterruptEnabled = false;
            outputInterruptEnabled = false;
            InterruptBits = 0;
        }

        /// <summary>
        /// A typed character; with input interrupts on it raises level 12.
        /// </summary>
        public void AddInput(char c)
        {
            lock (input)
                input.Enqueue(c);
            SetInterruptStatus(inputInterruptEnabled, InputLevel);
        }

        public override UInt16 Read(int address)
        {
            UInt16 data = 0;
            // Register numbers not in the enum, and the write-only ones, read as 0.
            switch ((Register)address)
            {
                case Register.ReadInputData:
                    // Reading takes the character; 0 when none waits.
                    lock (input)
                        if (input.Count > 0) data = input.Dequeue();
                    // The level stays requested only while characters still wait after this read.
                    SetInterruptStatus(inputInterruptEnabled && input.Count > 0, InputLevel);
                    break;
                case Register.ReadInputStatus:
                    // Bit 0 interrupt enabled, bit 3 a character is ready.
                    if (inputInterruptEnabled) data |= 0x0001;
                    if (input.Count > 0) data |= 0x0008;
                    break;
                case Register.ReadOutputStatus:
                    // Output is always ready for the next character.
                    if (outputInterruptEnabled) data |= 0x0001;
                    data |= 0x0008;
                    break;
            }
            return data;
        }

        public override void Write(int address, UInt16 value)
        {
            switch ((Register)address)
            {
                case Register.WriteInputControl:
                    // Bit 4 empties the queue before bit 0 sets the enable, so the re-evaluation
                    // below sees the cleared queue.
                    if ((value & 0x0010) != 0)
                        lock (input) input.Clear();
                    inputInterruptEnabled = (value & 0x0001) != 0;
                    SetInterruptStatus(inputInterruptEnabled && input.Count > 0, InputLevel);
                    break;
                case Register.WriteOutputData:
                    // Only the low seven bits are sent: a value of 0xC1 goes out as 0x41, 'A',
                    // tagged with the terminal id.
                    OnTextOutput?.Invoke(terminalId, (char)(value & 0x7F));
                    // Because output is always ready, each write signals level 10 again when
                    // output interrupts are on.
                    SetInterruptStatus(outputInterruptEnabled, OutputLevel);
                    break;
                case Register.WriteOutputControl:
                    outputInterruptEnabled = (value & 0x0001) != 0;
                    SetInterruptStatus(outputInterruptEnabled, OutputLevel);
                    break;
            }
        }
    }
}
