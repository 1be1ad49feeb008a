/*
 * Holds one monitor call's entry: its numeric id, name, Brf string, and optional execute and trace
 * callbacks, all fixed at construction and read by SintranLayer.
 */
namespace Emulated.HW.ND.CPU.ND100.Sintran;

internal class MonitorFunction
{
    public ushort id { get; }
    public string Name { get; }
    public string Brf { get; }
    public SintranLayer.MonoitorDelegate? MonitorDelegate { get; }
    public SintranLayer.MonoitorDelegate? MonitorTraceDelegate { get; }

    public MonitorFunction(ushort numId, string name, string brf, SintranLayer.MonoitorDelegate? monitorDelegate, SintranLayer.MonoitorDelegate? monitorTraceDelegate = null)
    {
        id = numId;
        Name = name;
        Brf = brf;
        MonitorDelegate = monitorDelegate;
        MonitorTraceDelegate = monitorTraceDelegate;
    }
}
