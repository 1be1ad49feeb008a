/*
 * Models the shared IEC lines as wired-AND: a line reads as VOLTAGE unless any registered port
 * holds it at GROUND. Ports are registered by unit number, and their OnUpdateBusController event
 * feeds SetBusLine, which recomputes the line from every port, stores it in lastValues and, only
 * on a real change, notifies all ports, including the source. Clock drives each port and issues a
 * one-millisecond timeout tick every 986 calls.
 */
using System.Collections.Generic;

namespace Emulated.HW.IEC
{
    public class IECBus
    {
        IECPortValue[] lastValues;

        private const int NumberOfDevices = 32;

        public Dictionary<byte, IECPort> DeviceDictionary = new Dictionary<byte, IECPort>();
        

        public IECBus()
        {
            // All lines start released at VOLTAGE, matching a bus with no port pulling down.
            lastValues = new IECPortValue[(int)IECBusLine.BusLines];
            for (int f = 0; f < (int)IECBusLine.BusLines; f++)
            {
                lastValues[f] = IECPortValue.VOLTAGE;
            }
        }

        IECPortValue GetValue(IECBusLine line)
        {
            return lastValues[(int)line];
        }

        public bool SetBusLine(IECPort sourcePort, IECBusLine line, IECPortValue value, IECPortValue plastValue)
        {
            // What is the current state of the bus
            IECPortValue busLineValuBeforeCheck = lastValues[(int)line];

            // The result will be all devices must be AT VOLTAGE
            IECPortValue busLineValue = IECPortValue.VOLTAGE;

            // The incoming value is not used; the level is recomputed from every port, so one port
            // releasing a line leaves it at GROUND while another still holds it.
            foreach (IECPort p in DeviceDictionary.Values)
            {
                // if ANY device is at GROUND, The bus is at GROUND
                if (p.GetPortValue(line) == IECPortValue.GROUND)
                {
                    busLineValue = IECPortValue.GROUND;
                    break;
                }
            }

            value = busLineValue;

            lastValues[(int)line] = value;

            // Broadcasting only on a change keeps ports from seeing repeated edges; each port gets
            // the previous level and the source unit number.
            if (value != busLineValuBeforeCheck)
            {
                IECDebug.Log($"#{sourcePort.UnitNumber} => Modifying {line} to {busLineValue}", IECDebugLog.PHYSICAL);
                // Broadcast the state change
                foreach (IECPort p in DeviceDictionary.Values)
                {
                    // Call all devices about the change
                    p.SetLineFromBus(line, value, busLineValuBeforeCheck, sourcePort.UnitNumber);
                }

            }
            return true;

        }

        public void UpdateTimeout(byte ms)
        {
            foreach (IECPort p in DeviceDictionary.Values)
            {
                p.NotifyTimeout(ms);
            }
        }

        public bool RegisterUnit(IECPort iecDevice)
        {
            // Unit numbers are the dictionary key, so a second port with the same number is
            // rejected and not subscribed.
            if (DeviceDictionary.ContainsKey(iecDevice.UnitNumber))
            {
                IECDebug.Log("Trying to add device that already exists", IECDebugLog.ERROR);
                return false;
            }

            DeviceDictionary.Add(iecDevice.UnitNumber, iecDevice);

            iecDevice.OnUpdateBusController += new NotifyLineChange(IecDevice_OnUpdateBusController);
            IECDebug.Log($"IEC Device added to bus. UnitNumber: {iecDevice.UnitNumber}", IECDebugLog.INFORMATION);
            return true;
        }

        // One device has changed the state of one of the lines on the bus, updating the port controller
        private void IecDevice_OnUpdateBusController(IECPort port, IECBusLine line, IECPortValue value, IECPortValue lastValue)
        {
            SetBusLine(port, line, value, lastValue);
        }

        int clockCounter = 0;
        public void Clock()
        {
            clockCounter++;
            // clockCounter reaches 986 before the test passes, so timeouts advance by 1 ms once
            // per 986 Clock calls, before the ports are clocked.
            if (clockCounter > 985)
            {
                UpdateTimeout(1);
                clockCounter = 0;
            }
            
            foreach (IECPort dev in DeviceDictionary.Values)
            {
                dev.Clock();
            }
        }

        internal IECPortValue GetBusLine(IECBusLine line)
        {
            return lastValues[(int)line];
        }

        public void Reset()
        {
            DeviceDictionary.Clear();
        }

        internal void DebugDump()
        {
            IECDebug.Log($"ATN:{GetValue(IECBusLine.ATN)} CLK:{GetValue(IECBusLine.CLOCK)} DATA:{GetValue(IECBusLine.DATA)}", IECDebugLog.INFORMATION);
        }
    }
}
