using System;
using System.Linq;
using System.Net.Http;

namespace Emulated.HW.Common.CPU
{
      /// <summary>
      /// The values a memory hook returns, which tell RunMemoryHook how to continue.
      /// </summary>
      public enum MemoryHookInfo
    {
        EverythingOK, //Continue and run CPU/Memory hooks
        ReturnWithRTS, //Return from routine, like rts or rsi
        ReturnWithRTSEnableDebuglog,
        EverythingOKEnableDebugLog,
        StopExecuting = 254, //Stop executing CPU that called the system function
        NoHookFound = 253,   // No hook found. Undefined
        EverythingOkCallmeAgain = 255,
        SoftReturn = ReturnWithRTS, SKIP_FURTHER_PROCESSING_AND_RETURN = ReturnWithRTS,
        ALLOW_FURTHER_PROCESSING = EverythingOK, Exit = StopExecuting,

    }


    /// <summary>
    /// MAX is not a real interrupt. It sizes the IRQ flag array, so it must stay last.
    /// </summary>
    public enum IrqType
    {
        RESET,
        NMI,
        IRQ,
        FIRQ,
        RDY,
        MAX,
        Reset = RESET, Hardware = IRQ, Level0 = RESET,
    }
}
