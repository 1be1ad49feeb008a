using Emulated.HW.Common.Display.Configs;
using Emulated.HW.Common.Display.FontBitmaps;
using System.Collections.Generic;
using System.Drawing;

namespace Emulated.HW.Common.Display.Terminals
{
	/// <summary>
	/// VT100 model: all text goes through the base parser, and the byte after ESC is read as a
	/// VT52-style command.
	/// </summary>
	public class TerminalVT100 : TerminalBase
	{
		private VT100Config config;
		private string myTermCap = @"
		d0|vt100|DEC VT100 with AVO:\
		:ae=^O:as=^N:bl=^G:cd=\E[J:ce=\E[K:cm=\E[%i%d;%dH:co#80:cr=^M:\
		:cs=\E[%i%d;%dr:ct=\E[3g:DO=\E[%dB:do=^J:ho=\E[H:is=\E<\E)0:it#8:\
		:k0=\EOP:k1=\EOQ:k2=\EOR:k3=\EOS:kb=^H:kd=\EOB:ke=\E[?1l\E>:kl=\EOD:\
		:kr=\EOC:ks=\E[?1h\E=:ku=\EOA:l0=PF1:l1=PF2:l2=PF3:l3=PF4:LE=\E[%dD:\
		:le=^H:li#24:ll=\E[24H:mb=\E[5m:md=\E[1m:me=\E[m:mr=\E[7m:ms:nd=\E[C:\
		:nw=\EE:rc=\E8:RI=\E[%dC:\
		:rs=^X\E<\E2\E[?9h^]\E^L^X\E[20l\E[?3;9;6l\E[r\E[m\E[q\E(B^O\E)0\E>:\
		:sc=\E7:se=\E[m:sf=^J:so=\E[7m:sr=\EM:st=\EH:ta=^I:ti=\E[?7l:\
		:te=150\E[?7h:ue=\E[m:UP=\E[%dA:up=\EM:us=\E[4m:vt#3:xo:\
		:cl=\E[H\E[J:\
		:bs:kn#4:pt:
		";

		public TerminalVT100(FontStyle style = FontStyle.TandbergTDV2200, ColorStyle colorStyle = ColorStyle.OrangeOnBlack)
		{
			LoadTermcapDefinition(myTermCap);

			InitiateTerminal(style, colorStyle);

			config = new VT100Config();
		}

		protected override void TextToScreen(string output)
		{
			foreach (char c in output)
			{
				// Shift state is never used, so every character is added with character set 0.
				AddCharacterToInternalBuf(c, 0);
			}
		}


		protected override void ProcessCharacterInEscapeMode(char c)
		{
			ProcessVT52Mode(c);
		}

		/// <summary>
		/// A false return hands the byte back to the base class.
		/// </summary>
		protected override bool ProcessControlCharacter(char c)
		{
			switch ((byte)c)
			{
				case 0x07: //BEL
					Bell();
					break;
				case 0x08: //BS
					Backspace();
					break;
				case 0x09: //HT
					Tab(1);
					break;
				case 0x0A: //LF
					LineFeed(true);
					break;
				case 0x0D: //CR
					CarriageReturn();
					break;
				default:
					return false;
			}
			return true;
		}

		/// <summary>
		/// The return value tells whether the byte was recognised. The mode-change commands are
		/// accepted but change nothing.
		/// </summary>
		private bool ProcessVT52Mode(char c)
		{
			switch (c)
			{
				case '<':
					return true;
				case '=':
					// Enter alternate keypad mode 
					return true;
				case '>':
					//Exit alternate keypad mode 
					return true;
				case 'F':
					// Enter graphic mode
					return true;
				case 'G':
					// Exit graphic mode 
					return true;
				case 'A':
					CursorUp(1);
					return true;
				case 'B':
					CursorDown(1);
					return true;
				case 'C':
					CursorForward(1);
					return true;
				case 'D':
					CursorBackward(1);
					return true;
				case 'H':
					// Move cursor to home position 
					SetCursorPosition(1, 1);
					return true;
				case 'I':
					// reverse line-feed 
					CursorPreviousLine(1);
					return true;
				case 'K':
					// Erase to end of line 
					EraseText(0);
					return true;
				case 'J':
					// Erase to end of screen 
					EraseScreen(0);
					return true;
				case '7':
					// save cursor position 
					SaveCursorPosition();
					return true;
				case '8':
					// restore cursor position 
					UnsaveCursorPosition();
					return true;
				default:
					return false;
			}
		}

		protected override void ProcessCSISequence(List<int> parameters, string intermediateChars, char finalChar)
		{
			// Absent parameters become 0 and are passed as they are, so "ESC[A" calls CursorUp(0).
			int param1 = 0;
			int param2 = 0;

			if (parameters.Count > 0) param1 = parameters[0];
			if (parameters.Count > 1) param2 = parameters[1];

			switch (finalChar)
			{
				case ('m'):
					ProcessSGR(parameters);
					break;
				case ('A'):
					CursorUp(param1);
					break;
				case ('B'):
					CursorDown(param1);
					break;
				case ('C'):
					CursorForward(param1);
					break;
				case ('D'):
					CursorBackward(param1);
					break;
				case ('E'):
					CursorNextLine(param1);
					break;
				case ('F'):
					CursorPreviousLine(param1);
					break;
				case ('G'):
					CursorHorizontalAbsolute(param1);
					break;
				case ('H'):
					SetCursorPosition(param1, param2);
					break;
				case ('J'):
					EraseScreen(param1);
					break;
				case ('K'):
					EraseText(param1);
					break;
				case ('h'):
					// DEC private modes take effect only when the intermediate is exactly "?", and
					// only the first parameter is used.
					if (intermediateChars == "?") config.SetConfiguration(param1);
					break;
				case ('l'):
					if (intermediateChars == "?") config.ResetConfiguration(param1);
					break;
				case ('q'):
					// Only the first parameter reaches TurnLedON; any further LED numbers in the
					// list are ignored.
					TurnLedON(param1);
					break;
				case ('r'):
					SetTopBottomMargins(param1, param2);
					break;
				case ('s'):
					SaveCursorPosition();
					break;
				case ('u'):
					UnsaveCursorPosition();
					break;
			}
		}

		protected override void ProcessSGR(List<int> parameters)
		{
			foreach (int param in parameters)
			{
				switch (param)
				{
					case 0:		// normal
						SetAttribute(ConsoleAttribute.CLEAR);
						SetColor(currentColorStyle);
						break;
					case 1:     //bold
						SetAttribute(ConsoleAttribute.Bright);
						break;
					case 2:     // Dim. Normally supportet to Faint: Normal Color or 8-bit Emulation, but do not work here
						SetAttribute(ConsoleAttribute.Dim);
						break;
					case 4:     // Underline
						SetAttribute(ConsoleAttribute.Underscore);
						break;
					case 5:     //blink
						SetAttribute(ConsoleAttribute.Blink);
						break;
					case 7:     // Inverse
						SetAttribute(ConsoleAttribute.Reverse);
						break;
					case 8:     // Hidden
						SetAttribute(ConsoleAttribute.Hidden);
						break;
					case 30:    //Foreground black
						this.foregroundColor = ToScreenColor(Color.Black);
						break;
					case 31:    //Foreground red
						this.foregroundColor = ToScreenColor(Color.Red);
						break;
					case 32:    //Foreground green
						this.foregroundColor = ToScreenColor(Color.Green);
						break;
					case 33:    //Foreground yellow
						this.foregroundColor = ToScreenColor(Color.Yellow);
						break;
					case 34:    //Foreground blue
						this.foregroundColor = ToScreenColor(Color.Blue);
						break;
					case 35:    //Foreground magenta
						this.foregroundColor = ToScreenColor(Color.Magenta);
						break;
					case 36:    //Foreground cyan
						this.foregroundColor = ToScreenColor(Color.Cyan);
						break;
					case 37:    //Foreground white
						this.foregroundColor = ToScreenColor(Color.White);
						break;
					case 40:    //Background black
						this.backgroundColor = ToScreenColor(Color.Black);
						break;
					case 41:    //Background red
						this.backgroundColor = ToScreenColor(Color.Red);
						break;
					case 42:    //Background green
						this.backgroundColor = ToScreenColor(Color.Green);
						break;
					case 43:    //Background yellow
						this.backgroundColor = ToScreenColor(Color.Yellow);
						break;
					case 44:    //Background blue
						this.backgroundColor = ToScreenColor(Color.Blue);
						break;
					case 45:    //Background magenta
						this.backgroundColor = ToScreenColor(Color.Magenta);
						break;
					case 46:    //Background cyan
						this.backgroundColor = ToScreenColor(Color.Cyan);
						break;
					case 47:    //Background white
						this.backgroundColor = ToScreenColor(Color.White);

						break;
					//unused:
					case 3:     // Italics. bit slowe and unused
						break;
					case 6:     // Rapid blink. Blink faster than 3/s and unused
						break;
					case 38:    // n=5 is  8-bit foreground color. n= 6 24-bit foreground color n=2 is RGB color
						break;
					case 39:    // Default foreground color
						break;
				}
			}
		}

		/// <summary>
		/// Keeps only digits and ';' in their original order, so "\x1b[12;5H" becomes "12;5".
		/// </summary>
		private string stripCSItoNum(string csiSequence)
		{
			string returnString = "";
			foreach (char c in csiSequence)
			{
				if (char.IsNumber(c) || c == ';')
				{
					returnString += c;
				}
			}

			return returnString;
		}
	}
}
