namespace Emulated.HW.DEC.UniBus
{
    /// <summary>
    /// Six internal board variants, numbered 0 through 5 in declaration order.
    /// </summary>
    internal enum SystemBoardType
    {
        Type_0,
        Type_1,
        Type_2,
        Type_3,
        Type_4,
        Type_5,
    }
}
