namespace Emulated.HW.IEC
{
    /// <summary>
    /// Pairs a part byte with a dir_t value.
    /// </summary>
    internal struct path_t
    {
        private byte part;
        private dir_t dir;
    };
}
