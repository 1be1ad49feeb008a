/*
 * Builds a terminal window that shows a floppy list on the left, a search field under it and the
 * selected floppy's directory text on the right. Moving the list cursor refreshes the text pane,
 * and each keystroke in the search field refilters the list. F2 copies the selected floppy's URL
 * into SelectedFileUrl, and F10 or File/Quit stops the running application loop.
 */
using Microsoft.DotNet.PlatformAbstractions;
using System.Reflection.Emit;
using Terminal.Gui;
using Application = Terminal.Gui.Application;

namespace Emulated.UI.Console.FileSelectorGui
{
	/// <summary>
	/// Main window of the floppy catalogue: the list sits on the left, the directory content of the
	/// selected floppy on the right.
	/// </summary>
	public class FileSelectorMainWindow : Window
	{
		/// <summary>
		/// Set only by F2, from the filtered list at the cursor, or to an empty string when the
		/// cursor is past its end.
		/// </summary>
		public string? SelectedFileUrl { get; internal set; }
		private FilesViewComponent _filesView;

		private FrameView _frameViewFiles;
		private FrameView _frameViewSearchFiles;
		private FrameView _frameViewContent;
		private FrameView _frameSearchContent;

		internal ColorScheme _colorScheme;

		private void nada() { }

		public string SelectedFile = "";
        private TextView _textView;
		private MenuBar _menuBar;
		private StatusBar _statusBar;
		private StatusItem _OS;
		public bool IsFileSelected;

		public FileSelectorMainWindow()
		{
			InitializeComponent();

		}

		private void InitializeComponent()
		{
			_menuBar = new MenuBar(new MenuBarItem[] {
				new MenuBarItem ("_File", new MenuItem [] {
					new MenuItem ("_Quit", "", () => { Application.RequestStop(); })
				}),
				new MenuBarItem ("_Help", new MenuItem [] {
					new MenuItem ("_About", "", () => {
						MessageBox.Query (10, 5, "About", "Written by John Doe\nVersion: 0.8.2", "Ok");
					})
				})
			});
			Add(_menuBar);

			_statusBar = new StatusBar();

            Add(_statusBar);
			_OS = new StatusItem(Key.CharMask, "OS:", null);
			_OS.Title = "OS: " + RuntimeEnvironment.OperatingSystem + " " + RuntimeEnvironment.OperatingSystemVersion;

            _statusBar.Items = new StatusItem[] {
		        new StatusItem(Key.F1, "~F1~:Search", () => nada() ),
		        new StatusItem(Key.F2, "~F2~:Info", () => { SelectedFileUrl = _filesView.GetSelectedFileUrl(); nada();}),
		        new StatusItem(Key.F3, "~F3~:HexView", () => nada() ),
		        new StatusItem(Key.F4, "~F4~:View", () => nada() ),
		        new StatusItem(Key.F5, "~F5~:Copy", () => nada() ),
		        new StatusItem(Key.F10, "~F10~:Quit", () => { RequestStop(); }),
		        _OS
		    };

			// Create filesystems Panel
			_filesView = new FilesViewComponent() { X = 0, Y = 0, Height = Dim.Fill(), Width = Dim.Fill(), AllowsMarking = false, AllowsMultipleSelection = false };
			_filesView.SelectedItemChanged += _filesView_SelectedItemChanged;


			_frameViewFiles = new FrameView ("Files") { X = 0, Y = Pos.Bottom(_menuBar), Width = Dim.Percent(30.0f), Height = Dim.Fill(4) };
			_frameViewFiles.Add(_filesView);

			Add (_frameViewFiles);


			_frameViewSearchFiles = new FrameView("Search") { X = 0, Y = Pos.Bottom(_frameViewFiles), Width = Dim.Percent(30.0f), Height = Dim.Fill(1) };
			_frameViewSearchFiles.Border = new Border() { BorderStyle = BorderStyle.Rounded, Title = _frameViewSearchFiles.Title};

			TextField searchField = new TextField("") { X = 0, Y = 0, Width = Dim.Fill() };
			searchField.TextChanged += (old) => _filesView.DoSearch(searchField.Text.ToString());
			_frameViewSearchFiles.Add(searchField);
			Add(_frameViewSearchFiles);

			_frameViewContent = new FrameView("Content") { X = Pos.Right(_frameViewFiles), Y = Pos.Bottom(_menuBar), Width = Dim.Fill(), Height = Dim.Fill(1) };
            _frameViewContent.Border = new Border() { BorderStyle = BorderStyle.Single, Title = _frameViewContent.Title };

            _textView = new TextView()
			{ 
                X = 0, Y = 0,
				Width = Dim.Fill(0), Height = Dim.Fill(0)
			};

			_frameViewContent.Add(_textView);

            Add(_frameViewContent);

			Border.BorderStyle = BorderStyle.Double;
			Border.Effect3D = true;
			Border.Effect3DBrush = null;
			Border.DrawMarginFrame = false;

			TextAlignment = TextAlignment.Left;
            
			this.Title = "File Selector";
			UpdateContent();
		}

		/// <summary>
		/// Refreshes the content pane whenever the list cursor moves.
		/// </summary>
		private void _filesView_SelectedItemChanged(ListViewItemEventArgs obj)
		{
			UpdateContent();
		}

		void UpdateContent( )
		{
			// The text is read from the filtered list, so after a search it follows the new order.
			_textView.Text = _filesView.GetContent();
		}
		public virtual void RequestStop()
		{
			Application.RequestStop();
		}

		void Save()
		{
			SaveDialog? saveDialog = new SaveDialog("Save", "Save to file");
			Application.Run(saveDialog);
			if (!saveDialog.Canceled)
			{
				var path = saveDialog.FilePath.ToString();
				if (System.IO.File.Exists(path))
				{
					MessageBox.Query(50, 7, "File exists. Overwrite ? ", path, "OK", "Cancel");
				}
			}
		}
	}
}
