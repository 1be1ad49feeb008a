/*
 * Groups a SCSIDevice, two SCSIControl references and one data byte.
 */
namespace Emulated.HW.Common.SCSI
{
    internal class deviceData
    {
        internal SCSIDevice dev;
        internal SCSIControl ctrl;
        internal SCSIControl wait_ctrl;
        internal byte data;
    }
}
