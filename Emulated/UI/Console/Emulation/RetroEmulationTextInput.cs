using System.Runtime.InteropServices;
using static SDL2.SDL;

namespace Emulated.UI.Console.Emulation
{
    partial class RetroEmulation
    {
        /// <summary>
        /// The text of an SDL text input event: UTF-8 in a zero-terminated fixed buffer.
        /// </summary>
        private static unsafe string GetTextInput(SDL_TextInputEvent e)
        {
            return Marshal.PtrToStringUTF8((IntPtr)e.text) ?? "";
        }
    }
}
