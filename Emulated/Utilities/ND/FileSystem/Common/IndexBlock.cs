/*
 * An empty internal type with no state or behavior.
 */
namespace Emulated.Utilities.ND.FileSystem.Common
{
    internal class IndexBlock
    {
        public IndexBlock()
        { 
        }
    }
}
