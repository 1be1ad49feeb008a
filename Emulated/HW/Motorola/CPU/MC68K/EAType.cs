namespace Emulated.HW.Motorola.CPU.MC68K
{
    /// <summary>
    /// Byte-backed marker where Source is 0 and Destination is 1.
    /// </summary>
    public enum EAType : byte
    {
        Source,

        Destination,
    }
}
