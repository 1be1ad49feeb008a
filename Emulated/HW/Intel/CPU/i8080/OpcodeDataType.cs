namespace Emulated.HW.Intel.CPU.i8080
{
    /// <summary>
    /// What follows an opcode: nothing, a byte, a word, or a word address.
    /// </summary>
    public enum OpcodeDataType
    {
        None,
        ByteData,
        WordData,
        WordAddress,
    }
}
