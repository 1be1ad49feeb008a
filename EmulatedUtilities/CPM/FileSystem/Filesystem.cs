namespace EmulatedUtilities.CPM.FileSystem;

/// <summary>
/// Very rudimentary implementation of CP/M Filesystem for disk image examination.
/// </summary>
class Filesystem
{
    /// <summary>
    /// Holds no state yet; nothing is parsed here.
    /// </summary>
    public Filesystem()
    {

    }
}
