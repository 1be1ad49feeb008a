/*
 * Queues typed characters for a console-driven session and echoes CPU output to the host console.
 * EnqueueCommand uppercases its text and appends a carriage return (0x0D). ChrOut prints register
 * A as a character and returns 0.
 */
using System;
using System.Collections.Generic;
using Emulated.HW.Zilog.CPU.Z80;

namespace EmulatedMachines.Sinclair.ZXSpectrum.ROMHooks
{
    public class ConsoleIO
    {
        private Queue<char> inputchars = new Queue<char>();
        private CpuZ80 cpu;

        public ConsoleIO(CpuZ80 Cpu)
        {
            cpu = Cpu;
        }

        public void EnqueueRunCommand()
        {
            // The queue receives R, U, N and \r, and then the 0x0D that EnqueueCommand appends.
            EnqueueCommand("RUN\r");
        }

        public void EnqueueCommand(string command)
        {
            command = command.ToUpper();
            foreach (char key in command)
            {
                inputchars.Enqueue(key);
            }
            inputchars.Enqueue((char)0x0D);
        }

        internal void EnqueueChar(char key)
        {
            inputchars.Enqueue(key);
        }


        internal byte ChrOut()
        {
            Console.Write((char)cpu.regs.A);
            return 0x00;
        }
    }
}
