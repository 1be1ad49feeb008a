/*
 * Program file entry, fetched and verified like any other image.
 */
namespace Emulated.MachineConfigurations.Elements
{
    public class ProgramFile : BaseImage
    {
        public string MachineID { get; set; } = string.Empty;
        public string Filetype { get; set; } = string.Empty;
    }
}
