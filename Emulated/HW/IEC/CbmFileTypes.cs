namespace Emulated.HW.IEC
{
    /// <summary>
    /// File type codes in which 7 and 9 to 14 are unassigned, and TYPE_RAW takes 15.
    /// </summary>
    public enum CbmFileTypes
    {
        TYPE_DEL = 0,
        TYPE_SEQ = 1,
        TYPE_PRG = 2,
        TYPE_USR = 3,
        TYPE_REL = 4,
        TYPE_CBM = 5,
        TYPE_DIR = 6,
        TYPE_NAT = 8,
        TYPE_RAW = 15
    }
}
