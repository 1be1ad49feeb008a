/*
 * Routes CPU I/O accesses to the device whose address window holds the port, and gathers device
 * interrupts into one bus-wide mask. Devices keep the order in which they were added, and that
 * order decides every search: the first mapped device answers an I/O access, the first device with
 * the level's bit answers IDENT, and the first device with a matching type is used for Attach and
 * bootstrap. Device memory events are re-raised through this class's own events, so the CPU side
 * subscribes only here.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;

using Emulated.Lib;
using Emulated.HW.Memory;
using Emulated.HW.Common.CPU;

namespace Emulated.HW.ND.CPU.NDBUS
{
    public class NDBusMaster
    {
        private Collection<NDBusDeviceBase> _ndBusDevices = new Collection<NDBusDeviceBase>();

        public event IOFailedEvent? OnIOFailedEvent;
        public event ReadWordByVirtualAddress? OnReadWordByVirtualAddress;
        public event WriteWordByVirtualAddress? OnWriteWordByVirtualAddress;
        public event InterruptBitsChanged? OnInterruptBitsChanged;

        /// <summary>
        /// This is the OR of the InterruptBits of every device. A set request ORs the sender's bits
        /// in directly, while a clear rebuilds the mask from all devices.
        /// </summary>
        public UInt16 interruptBits { get; internal set; }
        public bool RtcInterrupt { get; private set; }

        /// <summary>
        /// A null device is ignored. The device is reset and its three events are hooked before it
        /// joins the list. Adding the same device twice hooks its handlers twice and lists it
        /// twice.
        /// </summary>
        public void AddIODevice(NDBusDeviceBase device, string deviceType = "")
        {
            if (device == null) return;
            device.DeviceType = deviceType;
            device.Reset();
            device.OnExternalInterrupt += Device_OnExternalInterrupt;
            device.OnReadWordByVirtualAddress += Device_OnReadWordByVirtualAddress;
            device.OnWriteWordByVirtualAddress += Device_OnWriteWordByVirtualAddress;
            string log = $"Added NDBus Controller [{device.MemoryName}] at [{Numeric.Num2Str(device.NDBusAddressBase).Trim()}] ";
            if (device.InterruptLevel > 0) log += $" InterruptLevel [{device.InterruptLevel}]";
            if (device.IdentCode > 0) log += " IdentCode [" + Numeric.Num2Str(device.IdentCode, 4, true) + "]";
            Logger.Dbg(log, Logger.LogLevel.Info);
            _ndBusDevices.Add(device);
        }

        private void Device_OnExternalInterrupt(NDBusDeviceBase sender, byte level, bool set)
        {
            if (Logger.IsLogEnabled(Logger.LogLevel.Trace) && sender.EnableInterruptLogging)
                Logger.Log($"External Interrupt Lvl {level} from {sender.MemoryName}, ident {sender.IdentCode}", Logger.LogLevel.Trace);
            // Setting can OR the sender's bits in, but clearing cannot subtract them, because
            // another device may still hold the same level bit, so the mask is rebuilt from every
            // device.
            if (set) interruptBits |= sender.InterruptBits;
            else RescanInterruptBits();
            UpdateInterruptBits();
        }

        private void RescanInterruptBits()
        {
            interruptBits = 0;
            foreach (var device in _ndBusDevices) interruptBits |= device.InterruptBits;
        }

        private void UpdateInterruptBits()
        {
            if (OnInterruptBitsChanged != null) OnInterruptBitsChanged();
        }

        public int IdentDevice(UInt16 level)
        {
            // Only levels 10 to 13 are searched; any other level, or no device with that level's
            // bit set, is logged and returns -1.
            if (level >= 10 && level < 14)
            {
                foreach (NDBusDeviceBase device in _ndBusDevices)
                {
                    if (device.InterruptBits.BIT(level))
                    {
                        // The device's IDENT runs first so it can drop its own request. The mask
                        // is then rebuilt so the level shows as clear unless another device still
                        // holds it.
                        UInt16 Ident = device.IDENT(level);
                        if (Logger.IsLogEnabled(Logger.LogLevel.Trace) && device.EnableInterruptLogging)
                            Logger.Log($"[IDENT] Found device [{device.MemoryName}] with active interrupt on Lvl {level}, ident {Numeric.Num2Str(Ident, 4)}", Logger.LogLevel.Trace);
                        RescanInterruptBits();
                        UpdateInterruptBits();
                        return Ident;
                    }
                }
            }
            Logger.Log($"[IDENT] Unable to find device with active interrupt on Lvl {level}", Logger.LogLevel.Trace);
            return -1;
        }

        public void ClearRTCInterrupt()
        {
            foreach (var device in _ndBusDevices)
            {
                // Only the first RTC in the list is cleared: its bits are zeroed directly, then
                // the mask is rebuilt and announced.
                if (device is NDBusRTC)
                {
                    device.InterruptBits = 0;
                    RescanInterruptBits();
                    UpdateInterruptBits();
                    break;
                }
            }
        }

        public bool Attach(string deviceType, byte unitNumber, string fname, byte[]? data = null)
        {
            NDBusDeviceBase? dev = _ndBusDevices.FirstOrDefault(device => device.DeviceType == deviceType);
            if (dev is NDBusDeviceBase ndbusDevice)
            {
                Logger.Dbg($"Attaching {fname} to {ndbusDevice.MemoryName} unit {unitNumber}", Logger.LogLevel.Info);
                // The file is attached to the given unit with caching on and write access allowed.
                return ndbusDevice.AttachFile(unitNumber, fname, cache: true, read_only: false, data);
            }
            else
                Logger.Dbg($"Unknown device '{deviceType}'", Logger.LogLevel.Error);
            return false;
        }

        public int ReadBootStrap(string deviceType, byte unitNumber)
        {
            NDBusDeviceBase? dev = _ndBusDevices.FirstOrDefault(device => device.DeviceType == deviceType);

            if (dev is NDBusDeviceBase device)
            {
                Logger.Dbg($"Booting from {device.MemoryName} unit {unitNumber}", Logger.LogLevel.Info);
                int wrd = -1;
                // The unit is rewound, then 0x800 (2048) words are copied to addresses 0 to 2047.
                // A negative word aborts with -1, and the words already copied stay written. With
                // no OnWriteWordByVirtualAddress subscriber, the words are read but dropped.
                device.StreamSeek(unitNumber, 0);
                for (uint i = 0; i < 0x800; i++)
                {
                    wrd = device.StreamReadWord(unitNumber);
                    if (wrd < 0)
                    {
                        Logger.Dbg($"Read failed at position {i}", Logger.LogLevel.Info);
                        return -1;
                    }
                    if (OnWriteWordByVirtualAddress != null) OnWriteWordByVirtualAddress(i, (UInt16)wrd);
                }
            }
            else
            {
                Logger.Dbg($"Unknown device '{deviceType}'", Logger.LogLevel.Error);
                return -1;
            }
            return 0;
        }

        private void Device_OnWriteWordByVirtualAddress(uint address, ushort data)
        {
            if (OnWriteWordByVirtualAddress != null) OnWriteWordByVirtualAddress(address, data);
        }

        private void Device_OnReadWordByVirtualAddress(uint address, out int data)
        {
            // With no subscriber, data stays -1, so the device sees a failed read.
            data = -1;
            if (OnReadWordByVirtualAddress != null) OnReadWordByVirtualAddress(address, out data);
        }

        /// <summary>
        /// Every device gets each tick in list order, whether or not it keeps a timer.
        /// </summary>
        public void Clock(InterruptInfo ii)
        {
            foreach (var device in _ndBusDevices)
                device.Clock(ii);
        }

        public NDBusDeviceBase? FindBusDevice(int address)
        {
            foreach (var device in _ndBusDevices)
                if (device.IsMappedAddress(address)) return device;
            Logger.Log("Unable to find BusDevice at address " + Numeric.Num2Str(address, 4), Logger.LogLevel.Trace);
            return null;
        }

        public void Handle_IOWriteEvent(object sender, IOEventArgs e)
        {
            NDBusDeviceBase? device = FindBusDevice(e.IOPort);
            if (device == null)
            {
                // An unmapped port raises OnIOFailedEvent and reports the access as not handled.
                ExecuteIOFailedEvent(e.IOPort, "IOWriteEvent");
                e.handled = false;
                return;
            }
            // The device sees only the offset into its window: a port at its base plus 3 arrives
            // as offset 3, which the devices here cast to their register number 3.
            int offset = e.IOPort - device.NDBusAddressBase;
            device.Write(offset, e.IOValue);
            e.handled = true;
        }

        public void Handle_IOReadEvent(object sender, IOEventArgs e)
        {
            NDBusDeviceBase? device = FindBusDevice(e.IOPort);
            if (device == null)
            {
                ExecuteIOFailedEvent(e.IOPort, "IOReadEvent");
                e.handled = false;
                return;
            }
            int offset = e.IOPort - device.NDBusAddressBase;
            e.IOValue = device.Read(offset);
            e.handled = true;
        }

        internal void ExecuteIOFailedEvent(uint ioaddress, string source = "")
        {
            if (OnIOFailedEvent != null) OnIOFailedEvent(source, ioaddress);
        }

        public void Reset()
        {
            // Reset removes every device. ExecuteMasterClear keeps the devices and resets each
            // one. Both zero the mask without raising OnInterruptBitsChanged.
            _ndBusDevices.Clear();
            interruptBits = 0;
        }

        public void ExecuteMasterClear()
        {
            foreach (var device in _ndBusDevices) device.Reset();
            interruptBits = 0;
        }
    }
}
