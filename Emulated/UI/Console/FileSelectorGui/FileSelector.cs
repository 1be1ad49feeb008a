/*
 * Opens the file browser as a Terminal.Gui application and blocks until its window closes. It then
 * keeps the window's selected file URL in SelectedFileURL and shuts the application down.
 */
using Terminal.Gui;

namespace Emulated.UI.Console.FileSelectorGui
{
    static class FileSelector
    {
        static ColorScheme _colorScheme = Colors.Base;
        private static FileSelectorMainWindow _mainWindow;
        public static string? SelectedFileURL = null;

        public static void OpenFileSelector()
        {
            SelectedFileURL = null;
            Application.Init();
            _mainWindow = new FileSelectorMainWindow();
            _mainWindow.ColorScheme = _colorScheme;
            Application.Run(_mainWindow);

            SelectedFileURL = _mainWindow.SelectedFileUrl;
            Application.Shutdown();
        }
    }
}
