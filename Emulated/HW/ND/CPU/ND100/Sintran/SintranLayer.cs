/*
 * Emulates Sintran monitor calls for the ND-100 CPU by keeping a table from monitor number to a
 * MonitorFunction entry, built once in the constructor. ExecuteSintranMonitor looks up the number
 * and runs the entry's execute delegate. If there is no delegate, it only logs the call.
 * TraceMonitorCall runs the entry's trace delegate, if any, and then logs the current registers.
 * The handlers take no arguments: they read and write the shared register file directly and reach
 * guest memory through the CPU's virtual reads. The ABSTR trace handler decodes a parameter list
 * using a function-name table that is filled on first use.
 */
using System;
using System.Collections.Generic;
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.Lib;

namespace Emulated.HW.ND.CPU.ND100.Sintran;

public class SintranLayer
{
    /// <summary>
    /// Maps a device function code to readable text for the ABSTR trace log. The keys are parsed
    /// from base-8 strings by Add2Dict, and the table is filled only once by InitializeData.
    /// </summary>
    private readonly Dictionary<uint, string> stringDictionary = new();
    /// <summary>
    /// Simulated clock for TIME. It advances by 100 on each call and has no link to wall-clock
    /// time.
    /// </summary>
    private int time = 0;
    /// <summary>
    /// Guards InitializeData so the function-name entries are added only once. A second Add of the
    /// same key would throw.
    /// </summary>
    private bool isInitialized = false;

    /// <summary>
    /// References shared with the emulator. Handlers change CPU state through _regs, and ABSTR
    /// tracing reads guest memory through _ndcpu.
    /// </summary>
    private readonly CpuND100 _ndcpu;
    private readonly Registers _regs;
    private readonly MachineMemory _mem;
    private readonly IOPorts _ports;

    /// <summary>
    /// Entry table keyed by the numeric monitor id, filled by InitializeLayer through
    /// AddMonitorFunction. Both lookups widen their byte argument to this ushort key.
    /// </summary>
    internal readonly Dictionary<ushort, MonitorFunction> _MontorDictionary = new();

    /// <summary>
    /// Returns the simulated time split across two 16-bit registers: the high word goes in A and
    /// the low word in D.
    /// </summary>
    internal bool TIME()
    {
        // Worked example: after the first call time is 100, so A=0 and D=100. After 656 calls time
        // is 65600, so A=1 (65600>>16) and D=64 (65600-65536).
        time += 100;
        _regs.currentRegisters.A = (ushort)((time >> 16) & 0xffff);
        _regs.currentRegisters.D = (ushort)(time & 0xffff);
        return true;
    }

    /// <summary>
    /// Registered execute handler that changes nothing and returns true. ExecuteSintranMonitor
    /// therefore logs the call as executed rather than as not implemented.
    /// </summary>
    internal bool MON_131_ABSTR()
    {
        return true;
    }

    /// <summary>
    /// Trace-only decoding of an ABSTR call. It logs the device, unit, function and block words
    /// without changing any register or memory.
    /// </summary>
    internal bool MON_131_ABSTR_TRACE()
    {
        // Reads A and T from the register bank selected by PIL, not from currentRegisters. A is
        // the guest address of a five-word argument list, and T is logged as the device.
        uint paddr = _regs.generalRegisters[_regs.PIL].A;
        uint ioSegment = _regs.generalRegisters[_regs.PIL].T;

        // // Retrieve the Device Parameter List Address
        uint doff = (uint)_ndcpu.ReadVirtualMemory(paddr, CpuND100.PageTable.StandardPageTable);
        // Each argument-list word holds an address, so every value is read twice. The first read
        // gets the pointer and the second gets the value it points to. For the first word the
        // pointed-to value is the function word.
        int func = _ndcpu.ReadVirtualMemory(doff, CpuND100.PageTable.StandardPageTable);
        // paddr advances one word per argument, so the reads must stay in this order: function,
        // two memory words, iblock, then nblock.
        paddr++;

        uint dmem1 = (uint)_ndcpu.ReadVirtualMemory(paddr, CpuND100.PageTable.StandardPageTable);
        uint dmem = (uint)_ndcpu.ReadVirtualMemory(dmem1, CpuND100.PageTable.StandardPageTable);
        paddr++;

        uint dmem2 = (uint)_ndcpu.ReadVirtualMemory(paddr, CpuND100.PageTable.StandardPageTable);
        uint dmem3 = (uint)_ndcpu.ReadVirtualMemory(dmem2, CpuND100.PageTable.StandardPageTable);
        paddr++;

        uint iblock1 = (uint)_ndcpu.ReadVirtualMemory(paddr, CpuND100.PageTable.StandardPageTable);
        uint iblock = (uint)_ndcpu.ReadVirtualMemory(iblock1, CpuND100.PageTable.StandardPageTable);
        paddr++;

        uint nblock1 = (uint)_ndcpu.ReadVirtualMemory(paddr, CpuND100.PageTable.StandardPageTable);
        uint nblock = (uint)_ndcpu.ReadVirtualMemory(nblock1, CpuND100.PageTable.StandardPageTable);

        // // Retrieve the Device Parameter List Function
        uint unit = (uint)((func >> 5) & 0x7);
        // The unit is taken from bits 5–7 and the function code from bits 0–5. For example,
        // func=0x41 (65) gives unit=(65>>5)&7=2 and iFunc=65&0x3F=1, which looks up "Write".
        uint iFunc = (uint)(func & 0x3F);

        // // Retrieve the actual string
        InitializeData();

        // Any code without an entry in stringDictionary, such as 5 or octal 25, is logged as
        // "unknown".
        var itxt = "unknown";
        if (stringDictionary.ContainsKey(iFunc))
        {
            itxt = stringDictionary[iFunc];
        }

        Logger.Log($"ABSTR - Device={Numeric.Num2Str(ioSegment, 4, false)} Unit={unit} iFunc='{itxt}' ({Numeric.Num2Str(iFunc, 4, false)})  DMEM1=0x{dmem3:X2} DMEM2=0x{dmem:X2} iBLOCK=0x{iblock:X2} nBLOCK=0x{nblock:X2}");
        return true;
    }

    /// <summary>
    /// Parses the key as base 8 with Convert.ToInt16, so "10" becomes 8 and "76" becomes 62. A
    /// non-octal digit throws, and so does a key that is already present.
    /// </summary>
    private void Add2Dict(string str_key, string value)
    {
        int key = Convert.ToInt16(str_key, 8);
        stringDictionary.Add((uint)key, value);
    }

    /// <summary>
    /// Fills stringDictionary on the first ABSTR trace and does nothing on later calls. The largest
    /// key, octal 76 (62), fits within the 6-bit iFunc range of 0–63.
    /// </summary>
    private void InitializeData()
    {
        if (isInitialized) return;

        Add2Dict("0", "Read");
        Add2Dict("1", "Write");
        Add2Dict("2", "Read parity");
        Add2Dict("3", "Compare");
        Add2Dict("4", "Seek");
        Add2Dict("6", "Priority select (dummy)");
        Add2Dict("7", "Erase tape");
        Add2Dict("10", "Advance through EOF");
        Add2Dict("11", "Reverse through EOF");
        Add2Dict("12", "Write EOF");
        Add2Dict("13", "Rewind");
        Add2Dict("14", "Write skip");
        Add2Dict("15", "Reverse specified number of records");
        Add2Dict("16", "Advance specified number of records");
        Add2Dict("17", "Unload");
        Add2Dict("20", "Read status");
        Add2Dict("21", "Clear device");
        Add2Dict("22", "Clear device with error exit");
        Add2Dict("23", "Select density");
        Add2Dict("24", "Read last status");
        Add2Dict("30", "Load tape");
        Add2Dict("31", "Clear device");
        Add2Dict("33", "Clear selected unit");
        Add2Dict("34", "Reserve unit");
        Add2Dict("35", "Release unit");
        Add2Dict("36", "Read disk layout record");
        Add2Dict("37", "Read extended status");
        Add2Dict("41", "Format");
        Add2Dict("42", "Inquiry and read capacity");
        Add2Dict("43", "Read in control area");
        Add2Dict("44", "Write in control area");
        Add2Dict("46", "Return interface type");
        Add2Dict("50", "Read multiple records");
        Add2Dict("51", "Write multiple records");
        Add2Dict("54", "Copy");
        Add2Dict("60", "Read using 32-bit device address");
        Add2Dict("61", "Write using 32-bit device address");
        Add2Dict("62", "Read parity using 32-bit device address");
        Add2Dict("63", "Compare using 32-bit device address");
        Add2Dict("66", "Read using double amount, don’t clear cache");
        Add2Dict("70", "Retension");
        Add2Dict("71", "Write and verify");
        Add2Dict("73", "Test unit ready");
        Add2Dict("74", "Execute user specified SCSI command");
        Add2Dict("75", "Inquiry");
        Add2Dict("76", "Advance to end of recorded area");

        // The flag is set only after every Add has succeeded.
        isInitialized = true;
    }

    /// <summary>
    /// Stub handler that reports true and leaves all registers unchanged.
    /// </summary>
    internal bool CIBUF()
    {
        return true;
    }

    internal bool RSIO()
    {
        return true;
    }

    internal bool MGTTY()
    {
        return true;
    }

    internal bool INBT()
    {
        return true;
    }

    internal bool CPUST()
    {
        return true;
    }

    /// <summary>
    /// When T is 1, OUTBT prints the character itself instead of passing the call on. It sends the
    /// low 7 bits of A to the debug console, clears A, and returns false. For any other T it does
    /// nothing and returns true.
    /// </summary>
    internal bool OUTBT()
    {
        if (_regs.currentRegisters.T == 1)
        {
            // The 0x7F mask drops bit 7 and the high byte. For example, A=0x00C1 prints 'A'
            // (0x41).
            char c = (char)(_regs.currentRegisters.A & 0x7F);
            Logger.DbgC(c.ToString());
            _regs.currentRegisters.A = 0;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Echoes the same character as OUTBT when T is 1, but leaves A untouched and always returns
    /// true, so tracing does not change guest state.
    /// </summary>
    internal bool OUTBT_TRACE()
    {
        if (_regs.currentRegisters.T == 1)
        {
            char c = (char)(_regs.currentRegisters.A & 0x7F);
            Logger.DbgC(c.ToString());
        }
        return true;
    }

    internal bool OSIZE()
    {
        return true;
    }

    /// <summary>
    /// Stores the shared CPU, register, memory and port references, then builds the monitor table.
    /// The handler delegates bound there run only later, after these fields are set.
    /// </summary>
    public SintranLayer(CpuND100 ndcpu, Registers registers, MachineMemory mem, IOPorts ports)
    {
        _ndcpu = ndcpu;
        _regs = registers;
        _mem = mem;
        _ports = ports;

        InitializeLayer();
    }

    /// <summary>
    /// Builds the monitor table. Each call gives a number string, a name, a Brf string, and an
    /// optional execute and trace handler. Nine entries have an execute handler (INBT, OUTBT, TIME,
    /// CIBUF, MGTTY, OSIZE, ABSTR, RSIO, CPUST), and only ABSTR has a trace handler.
    /// </summary>
    private void InitializeLayer()
    {
        // Clearing first lets the table be rebuilt without duplicate-key exceptions from
        // Dictionary.Add.
        _MontorDictionary.Clear();

        AddMonitorFunction("0", "LEAVE", "brf");
        AddMonitorFunction("1", "INBT", "nrf", INBT);
        AddMonitorFunction("2", "OUTBT", "brf", OUTBT);
        AddMonitorFunction("3", "ECHOM", "brf");
        AddMonitorFunction("4", "BRKM", "brf");
        AddMonitorFunction("5", "RDISK", "b");
        AddMonitorFunction("6", "WDISK", "b");
        AddMonitorFunction("7", "RPAGE", "br");
        AddMonitorFunction("10", "WPAGE", "br");
        AddMonitorFunction("11", "TIME", "brf", TIME);
        AddMonitorFunction("12", "SETCM", "b");
        AddMonitorFunction("13", "CIBUF", "brf", CIBUF);
        AddMonitorFunction("14", "COBUF", "brf");
        AddMonitorFunction("16", "MGTTY", "brf", MGTTY);
        AddMonitorFunction("17", "MSTTY", "brf");
        AddMonitorFunction("20", "WCI", "b");
        AddMonitorFunction("21", "M8INB", "br");
        AddMonitorFunction("22", "M8OUT", "br");
        AddMonitorFunction("23", "B8INB", "br");
        AddMonitorFunction("24", "B8OUT", "br");
        AddMonitorFunction("25", "SETW", "b");
        AddMonitorFunction("26", "LASTC", "rf");
        AddMonitorFunction("27", "RTDSC", "rf");
        AddMonitorFunction("30", "GETRT", "brf");
        AddMonitorFunction("31", "EXIOX", "brf");
        AddMonitorFunction("32", "MSG", "br");
        AddMonitorFunction("33", "ALTON", "brf");
        AddMonitorFunction("34", "ALTOF", "brf");
        AddMonitorFunction("35", "IOUT", "bf");
        AddMonitorFunction("36", "NOWT", "brf");
        AddMonitorFunction("37", "AIRDW", "rf");
        AddMonitorFunction("40", "SPCLO", "brf");
        AddMonitorFunction("41", "ROBJE", "brf");
        AddMonitorFunction("42", "OPEN", "br");
        AddMonitorFunction("43", "CLOSE", "br");
        AddMonitorFunction("44", "RUSER", "brf");
        AddMonitorFunction("45", "DBRK", "b");
        AddMonitorFunction("46", "GBRK", "b");
        AddMonitorFunction("47", "SBRK", "b");
        AddMonitorFunction("50", "OPEN", "br");
        AddMonitorFunction("51", "DMAC", "b");
        AddMonitorFunction("52", "TERMO", "brf");
        AddMonitorFunction("53", "RSEGM", "r");
        AddMonitorFunction("54", "MDLFI", "brf");
        AddMonitorFunction("55", "RSPQE", "br");
        AddMonitorFunction("56", "PASET", "bf");
        AddMonitorFunction("57", "PAGET", "bf");

        AddMonitorFunction("60", "N500M", "r");
        AddMonitorFunction("61", "FIXC5", "r");
        AddMonitorFunction("62", "RMAX", "brf");
        AddMonitorFunction("63", "B41NW", "br");
        AddMonitorFunction("64", "ERMSG", "brf");
        AddMonitorFunction("65", "QERMS", "brf");
        AddMonitorFunction("66", "ISIZE", "brf");
        AddMonitorFunction("67", "OSIZE", "brf", OSIZE);
        AddMonitorFunction("70", "COMND", "bf");
        AddMonitorFunction("71", "DESCF", "brf");
        AddMonitorFunction("72", "EESCF", "brf");
        AddMonitorFunction("73", "SMAX", "brf");
        AddMonitorFunction("74", "SETBT", "brf");
        AddMonitorFunction("75", "REABT", "brf");
        AddMonitorFunction("76", "SETBS", "brf");
        AddMonitorFunction("77", "SETBL", "brf");
        AddMonitorFunction("100", "RT", "rf");
        AddMonitorFunction("101", "SET", "rf");
        AddMonitorFunction("102", "ABSET", "rf");
        AddMonitorFunction("103", "INTV", "rf");
        AddMonitorFunction("104", "HOLD", "brf");
        AddMonitorFunction("105", "ABORT", "rf");
        AddMonitorFunction("106", "CONCT", "rf");
        AddMonitorFunction("107", "DSCNT", "rf");
        AddMonitorFunction("110", "PRIOR", "rf");
        AddMonitorFunction("111", "UPDAT", "rf");
        AddMonitorFunction("112", "CLADJ", "rf");
        AddMonitorFunction("113", "CLOCK", "brf");

        AddMonitorFunction("114", "TUSED", "bf");
        AddMonitorFunction("115", "FIX", "rf");
        AddMonitorFunction("116", "UNFIX", "rf");
        AddMonitorFunction("117", "RFILE", "brf");
        AddMonitorFunction("120", "WFILE", "brf");
        AddMonitorFunction("121", "WAITF", "rf");
        AddMonitorFunction("122", "RESRV", "brf");
        AddMonitorFunction("123", "RELES", "brf");
        AddMonitorFunction("124", "PRSRV", "rf");
        AddMonitorFunction("125", "PRLS", "rf");
        AddMonitorFunction("126", "DSET", "rf");
        AddMonitorFunction("127", "DABST", "rf");
        AddMonitorFunction("130", "DINTV", "rf");
        // ABSTR pairs a no-op execute handler with a trace handler, so its parameter list is
        // decoded only when tracing.
        AddMonitorFunction("131", "ABSTR", "rf", MON_131_ABSTR, MON_131_ABSTR_TRACE);
        AddMonitorFunction("132", "MCALL", "r");
        AddMonitorFunction("133", "MEXIT", "rf");
        AddMonitorFunction("134", "RTEXT", "brf");
        AddMonitorFunction("135", "RTWT", "rf");
        AddMonitorFunction("136", "RTON", "rf");
        AddMonitorFunction("137", "RTOFF", "rf");
        AddMonitorFunction("140", "WHDEV", "rf");
        AddMonitorFunction("141", "IOSET", "brf");
        AddMonitorFunction("142", "ERMON", "rf");
        AddMonitorFunction("143", "RSIO", "bf", RSIO);
        AddMonitorFunction("144", "MAGTP", "brf");
        AddMonitorFunction("145", "ACM", "brf");
        AddMonitorFunction("146", "IPRIV", "r");
        AddMonitorFunction("147", "CAMAC", "rf");
        AddMonitorFunction("150", "GL", "rf");
        AddMonitorFunction("151", "GRTDA", "rf");
        AddMonitorFunction("152", "GRTNA", "r");
        AddMonitorFunction("153", "IOXN", "rf");
        AddMonitorFunction("154", "ASSIG", "rf");
        AddMonitorFunction("155", "GRAPHIC", "brf");
        AddMonitorFunction("156", "TRACB", "br");
        AddMonitorFunction("157", "ENTSG", "rf");
        AddMonitorFunction("160", "FIXC", "rf");
        AddMonitorFunction("161", "INSTR", "brf");
        AddMonitorFunction("162", "OUTST", "brf");
        AddMonitorFunction("163", "WRQI", "brf");
        AddMonitorFunction("164", "WSEG", "rf");
        AddMonitorFunction("165", "DIW", "rf");
        AddMonitorFunction("166", "DOLW", "rf");
        AddMonitorFunction("167", "REENT", "rf");
        AddMonitorFunction("170", "US0", "r");
        AddMonitorFunction("171", "US1", "r");
        AddMonitorFunction("172", "US2", "r");
        AddMonitorFunction("173", "US3", "r");
        AddMonitorFunction("174", "US4", "r");
        AddMonitorFunction("175", "US5", "r");
        AddMonitorFunction("176", "US6", "r");
        AddMonitorFunction("177", "US7", "r");
        AddMonitorFunction("200", "XMSG", "br");
        AddMonitorFunction("201", "MHDLC", "br");
        AddMonitorFunction("206", "EDTRM", "br");
        AddMonitorFunction("207", "RERRP", "br");
        AddMonitorFunction("212", "SREEN", "br");
        AddMonitorFunction("213", "MUIDI", "br");
        AddMonitorFunction("214", "GUSNA", "br");
        AddMonitorFunction("215", "DROBJ", "br");
        AddMonitorFunction("216", "DWOBJ", "br");
        AddMonitorFunction("217", "GUIOI", "br");
        AddMonitorFunction("220", "DOPEN", "br");
        AddMonitorFunction("221", "CRALF", "br");
        AddMonitorFunction("222", "GBSIZ", "b");
        AddMonitorFunction("227", "MSDAE", "br");
        AddMonitorFunction("230", "MGDAE", "br");
        AddMonitorFunction("231", "EXPFI", "br");
        AddMonitorFunction("232", "MRNFI", "br");
        AddMonitorFunction("234", "SPEFI", "br");
        AddMonitorFunction("235", "SCROP", "br");
        AddMonitorFunction("236", "SPERD", "br");
        AddMonitorFunction("237", "SFACC", "br");
        AddMonitorFunction("240", "APSPF", "br");
        AddMonitorFunction("241", "SUSCN", "b");
        AddMonitorFunction("242", "RUSCN", "b");
        AddMonitorFunction("243", "FDINA", "br");
        AddMonitorFunction("244", "GDIEN", "br");
        AddMonitorFunction("245", "GNAEN", "br");
        AddMonitorFunction("246", "REDIR", "br");
        AddMonitorFunction("247", "RLDIR", "br");
        AddMonitorFunction("250", "FDFDI", "br");
        AddMonitorFunction("251", "COPAG", "br");
        AddMonitorFunction("252", "BCLOS", "br");
        AddMonitorFunction("253", "CRALN", "br");
        AddMonitorFunction("254", "GERDV", "");
        AddMonitorFunction("255", "PIOCM", "");
        AddMonitorFunction("256", "DEABF", "br");
        AddMonitorFunction("257", "FOPFN", "br");

        AddMonitorFunction("260", "USCNT", "");
        AddMonitorFunction("261", "SYCNT", "");
        AddMonitorFunction("262", "CPUST", "", CPUST);
        AddMonitorFunction("263", "GDEVT", "");
        AddMonitorFunction("264", "500RT", "");
        AddMonitorFunction("265", "500Wf", "");
        AddMonitorFunction("266", "500MT", "");
        AddMonitorFunction("267", "TMOUT", "");
        AddMonitorFunction("270", "RDPAG", "br");
        AddMonitorFunction("271", "WDPAG", "br");
        AddMonitorFunction("272", "DELPG", "br");
        AddMonitorFunction("273", "MGFIL", "br");
        AddMonitorFunction("274", "FOBJN", "br");
        AddMonitorFunction("275", "STEFI", "r");
        AddMonitorFunction("276", "ELOFU", "b");
        AddMonitorFunction("277", "DLOFU", "b");
        AddMonitorFunction("300", "EUSEL", "b");
        AddMonitorFunction("301", "DUSEL", "b");
        AddMonitorFunction("302", "ELON", "b");
        AddMonitorFunction("303", "ELOFF", "b");
        AddMonitorFunction("304", "MAPSIB", "br");
        AddMonitorFunction("305", "MSIBB", "br");
        AddMonitorFunction("306", "GTMOD", "br");
        AddMonitorFunction("307", "TNDWAI", "br");
        AddMonitorFunction("310", "T8INB", "br");
        AddMonitorFunction("311", "WDIEN", "r");
        AddMonitorFunction("312", "MOINF", "br");
        AddMonitorFunction("313", "IBRSIZ", "br");
        AddMonitorFunction("314", "SRUSI", "br");
        AddMonitorFunction("315", "MLAMU", "?");
        AddMonitorFunction("316", "SRLMO", "?");
        AddMonitorFunction("317", "UECOM", "?");
        AddMonitorFunction("322", "GSGNO", "?");
        AddMonitorFunction("323", "SPLRE", "?");
        AddMonitorFunction("324", "OCTO", "?");
        AddMonitorFunction("325", "MBECH", "?");
        AddMonitorFunction("326", "MLOGI", "?");
        AddMonitorFunction("327", "FSMTY", "?");
        AddMonitorFunction("330", "TERST", "?");
        AddMonitorFunction("332", "TREPP", "?");
        AddMonitorFunction("333", "UDMA", "?");
        AddMonitorFunction("334", "GETXM", "?");
        AddMonitorFunction("335", "EXABS", "?");
        AddMonitorFunction("336", "IOMTY", "?");
        AddMonitorFunction("337", "SPCHG", "?");
        AddMonitorFunction("340", "RSREC", "?");
        AddMonitorFunction("341", "SGMTY", "?");

        AddMonitorFunction("400", "MACROE", "?");
        AddMonitorFunction("401", "DISASS", "?");
        AddMonitorFunction("402", "RFLAG", "?");
        AddMonitorFunction("403", "WFLAG", "?");
        AddMonitorFunction("404", "IOFIX", "?");
        AddMonitorFunction("405", "USTBRK", "?");
        AddMonitorFunction("406", "RWRTC", "?");
        AddMonitorFunction("410", "FIXMEM", "?");
        AddMonitorFunction("411", "UNFIXM", "?");
        AddMonitorFunction("412", "FSCNT", "?");
        AddMonitorFunction("413", "FSDCNT", "?");
        AddMonitorFunction("414", "BCNAF", "?");
        AddMonitorFunction("415", "BCNAF1", "?");
        AddMonitorFunction("416", "WSEGN", "?");
        AddMonitorFunction("417", "MXPISG", "?");
        AddMonitorFunction("420", "GRBLK", "?");
        AddMonitorFunction("421", "GASGM", "?");
        AddMonitorFunction("422", "GSWSP", "?");
        AddMonitorFunction("423", "CAPCOP", "?");
        AddMonitorFunction("424", "CAPCLE", "?");
        AddMonitorFunction("425", "SPRNAM", "?");
        AddMonitorFunction("426", "GPRNUM", "?");
        AddMonitorFunction("427", "GPRNAME", "?");
        AddMonitorFunction("430", "ADR100", "?");
        AddMonitorFunction("431", "MWAITF", "?");

        AddMonitorFunction("435", "PRT", "?");
        AddMonitorFunction("501", "STOPPR", "?");
        AddMonitorFunction("436", "5PASET", "?");
        AddMonitorFunction("437", "5PAGET", "?");
        AddMonitorFunction("440", "AT5SGM", "?");
        AddMonitorFunction("500", "STARTP", "?");
        AddMonitorFunction("502", "SWITCHP", "?");
        AddMonitorFunction("503", "DVINST", "?");
        AddMonitorFunction("504", "DVOUTS", "?");
        AddMonitorFunction("505", "GERRCOD", "?");
        AddMonitorFunction("507", "SPRIO", "?");
        AddMonitorFunction("514", "5TM0UT", "?");
    }

    /// <summary>
    /// Turns the number string into an id and adds one entry. A parse failure or a repeated id
    /// stops construction with an exception.
    /// </summary>
    private void AddMonitorFunction(string octNum, string name, string brf, MonoitorDelegate? monitorDelegate = null, MonoitorDelegate? monitorTraceDelegate = null)
    {
        int i = Numeric.ParseIntValue(octNum);
        // A negative result from ParseIntValue is treated as a parse failure.
        if (i < 0)
            throw new Exception("Unable to parse octal number " + octNum);

        var mf = new MonitorFunction((ushort)i, name, brf, monitorDelegate, monitorTraceDelegate);
        // The key is mf.id, the value already cast to ushort.
        _MontorDictionary.Add(mf.id, mf);
    }

    /// <summary>
    /// Logs one monitor call. Any trace delegate runs first, so its output comes before the MON
    /// line. An unknown number is logged and nothing else happens.
    /// </summary>
    internal void TraceMonitorCall(byte monitor_number, Registers regs)
    {
        if (!_MontorDictionary.TryGetValue(monitor_number, out var func))
        {
            Logger.Log($"Unknown Sintran monitor call {monitor_number}");
            return;
        }

        if (func.MonitorTraceDelegate != null)
        {
            func.MonitorTraceDelegate();
        }

        // PIL comes from the regs argument, while P, A, B, X and T come from this layer's
        // _regs.currentRegisters.
        Logger.Log($"[{regs.PIL}] MON {Numeric.Num2Str(func.id, 4, true)} {func.Name} [P:{Numeric.Num2Str(_regs.currentRegisters.P, 4, false)}  A:{_regs.currentRegisters.A:X4} B:{_regs.currentRegisters.B:X4}  X:{_regs.currentRegisters.X:X4} T:{_regs.currentRegisters.T:X4}]");
    }

    /// <summary>
    /// Returns false for a number with no entry. Returns the handler's own result when an execute
    /// delegate exists. Returns true for a known entry without one, after logging its registers.
    /// </summary>
    public bool ExecuteSintranMonitor(byte monitor_number)
    {
        if (!_MontorDictionary.TryGetValue(monitor_number, out var func))
        {
            Logger.Dbg($"Unknown Sintran monitor call {monitor_number}");
            return false;
        }

        bool r = false;

        if (func.MonitorDelegate != null)
        {
            // Invoke implementation of monitor function
            Logger.Log("Sintran EXEC " + func.Name, Logger.LogLevel.normal);
            // The handler changes registers itself, and its bool is passed back unchanged. For
            // OUTBT with T=1 this is false.
            r = func.MonitorDelegate();
        }
        else
        {
            // No implementation. Just log it.
            Logger.Log($"Sintran NOT IMPLEMENTED MON {func.Name} {Numeric.Num2Str(func.id, 4, true)} A:{_regs.currentRegisters.A:X4} B:{_regs.currentRegisters.B:X4}  X:{_regs.currentRegisters.X:X4} T:{_regs.currentRegisters.T:X4}", Logger.LogLevel.normal);
            // A known but unimplemented call returns true here, the same result as the stub
            // handlers give.
            return true;
        }

        return r;
    }

    /// <summary>
    /// Handler signature used for both execute and trace delegates. There are no parameters because
    /// handlers work through the layer's shared register file and CPU.
    /// </summary>
    public delegate bool MonoitorDelegate();
}
