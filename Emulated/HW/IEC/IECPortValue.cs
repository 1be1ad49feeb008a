namespace Emulated.HW.IEC
{
    /// <summary>
    /// Line level, where GROUND is 0 and VOLTAGE is 1.
    /// </summary>
    public enum IECPortValue
    {
        GROUND = 0,
        VOLTAGE = 1
    }
}
