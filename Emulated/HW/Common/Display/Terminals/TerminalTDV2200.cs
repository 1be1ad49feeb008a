using Emulated.HW.Common.Display.Configs;
using Emulated.HW.Common.Display.FontBitmaps;
using System.Collections.Generic;
using System.Drawing;

namespace Emulated.HW.Common.Display.Terminals
{
	/// <summary>
	/// Terminal model driven by its own termcap entry; C0 controls are reached through escape mode,
	/// and DLE takes a two-byte absolute cursor address.
	/// </summary>
	public class TerminalTDV2200 : TerminalBase
	{
		private TDV2200Config config;
		private string myTermCap = @"
		n1|nd1200|1200|norsk data 1200:\
        :co#80:li#25:am:pt:\
        :do=\E[B:up=\E[A:bs:nd=\E[C:ho=\E[H:cm=\E[%i%d;%d;H:\
        :ku=\E[A:kd=\E[B:kr=\E[C:kl=\E[D:kh=\E[H:\
        :cl=^L:cd=\E[J:ce=\E[K:dc=\E[t:dl=\E[M:\
        :ic=\E[s:im=:ei=:al=\E[L:\
        :so=\E[7m:se=\E[m:\
        :us=\E[1m:ue=\E[m:\
        :sr=\E[1 S:ms:eo:\
        :rc=\E8:sc=\E7:\
        :vb=\E[?1C\E[?2C\E[?3C\E[?4C\E[?1A\E[?2A\E[?3A\E[?4A:
		";

		public TerminalTDV2200(FontStyle style = FontStyle.TandbergTDV2200, ColorStyle colorStyle = ColorStyle.OrangeOnBlack)
		{
			// The termcap text must be loaded before InitiateTerminal so the terminal is set up
			// from this definition.
			LoadTermcapDefinition(myTermCap);

			InitiateTerminal(style, colorStyle);

			// config is created after the base setup, so TextToScreen must not run before the
			// constructor has finished.
			config = new TDV2200Config();
		}

		protected override void TextToScreen(string output)
		{
			foreach (char c in output)
			{
				// A pending intermediate byte from ESC 0x20–0x2F means this character is the final
				// byte of a three-character escape; it is consumed here and never printed.
				if (config.ThreeCharacterEsc != 0x00)
				{
					ProcessThreeCharacterEsc(c);
					// Cleared after dispatch so that exactly one following character completes the
					// sequence.
					config.ThreeCharacterEsc = 0x00;
				}
				else if (config.DLE)
				{
					// DLE addressing takes the next two characters as row then column, each kept
					// to its low five bits, so only 0–31 can be reached; 0x45 gives 5.
					byte _char = (byte)c;		// mask the first 3 bits to get the value of the coordinate
					_char &= 0x1F;
					switch (config.DLE_Count)
					{
						case 0:     //Vertical Position
							// Out-of-range coordinates are dropped and that axis is left
							// unchanged, but the byte still counts toward the pair.
							if (_char < consoleHeight) consoleY = _char;
							break;

						case 1:     //Horizontal Position
							if (_char < consoleWidth) consoleX = _char;
							break;
					}

					config.DLE_Count++;
					// After the column byte, DLE mode ends and normal text resumes.
					if (config.DLE_Count >= 2) config.DLE = false;
				}
				else
				{
					// DCS collection is not exclusive: the character is still handled by the chain
					// below and can also reach the screen.
					if (this.config.DCS)
					{
						config.DCS_string += c.ToString();
					}
					// While a privacy message is open, characters go only into the message and are
					// not displayed until ST closes it.
					if (this.config.PM)
					{
						config.PrivacyMessage += c.ToString();
					}
					else if (this.config.SS2)
					{
						// A single shift applies to one character only, so the flag clears right
						// after use.
						AddCharacterToInternalBuf(c, 2);
						this.config.SS2 = false;
					}
					else if (this.config.SS3)
					{
						AddCharacterToInternalBuf(c, 3);
						this.config.SS3 = false;
					}
					else
					{
						AddCharacterToInternalBuf(c, 0);
					}
				}
			}
		}

		/// <summary>
		/// Handles the byte after ESC: 0x00–0x1F are this model's own control codes, 0x20–0x2F
		/// start a three-character escape, and 0x40–0x5F are C1 controls sent in their 7-bit form.
		/// 0x30–0x3F and 0x60 and above are ignored.
		/// </summary>
		protected override void ProcessCharacterInEscapeMode(char c)
		{
			if (c >= 0x00 && c <= 0x1f)
			{
				ProcessC0ControlCharacterSet(c);
			}
			else if (c >= 0x20 && c <= 0x2f)
			{
				config.ThreeCharacterEsc = c;
				return;
			}

			else if (c >= 0x40 && c <= 0x5f)
			{
				ProcessC1ControlCharacterSet(c);
			}
		}

		private void ProcessThreeCharacterEsc(char c)
		{
			// Only the '#' intermediate is acted on; '5' sets the current line to single width and
			// '6' to double width, and any other pair is silently dropped.
			if (config.ThreeCharacterEsc == '#')
			{
				switch (c)
				{
					case '5':
						SetCurrentLineSingleWidth();
						break;
					case '6':
						SetCurrentLineDoubleWidth();
						break;
				}
			}
		}

		private void ProcessC0ControlCharacterSet(char c)
		{
			switch ((byte)c)
			{
				// These codes are accepted and ignored so that they have no visible effect.
				case 0x02: //STH
				case 0x03: //SLH
				case 0x04: //SNH
				case 0x05: //SLN
				case 0x06: //SVSS
				case 0x0C: //SDT
				case 0x11: //STM
				case 0x12: //SRM
				case 0x13: //SSW
				case 0x14: //SACK
				case 0x17: //HTS
				case 0x1A: //SPL
				case 0x1B: //SHS
					break;
				case 0x1D: //GS
					CursorHome();
					break;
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
					LineFeed();
					break;
				case 0x0B: //VT
					CursorDown(1);
					break;
				case 0x0D: //CR
					CarriageReturn();
					break;
				case 0x0E: //SO
					SetAttribute(ConsoleAttribute.Underscore);
					break;
				case 0x0F: //SI
					// SI clears attributes only when GRM is set; otherwise it does nothing.
					if (config.GRM)
					{
						SetAttribute(ConsoleAttribute.CLEAR);
					}
					break;
				case 0x10: //DLE
					config.DLE = true;
					config.DLE_Count = 0;
					break;
				case 0x15:	//DC1 XON
					TurnLedON(3);
					break;
				case 0x16:	//DC2
					// DC2 passes 0 to TurnLedON, which is used here to switch the light off.
					TurnLedON(0);           // Turn off LED
					break;
				case 0x18: //CAN
					CursorForward(1);
					break;
				case 0x19: //EM
					// EM clears the whole screen and then homes the cursor, since the erase itself
					// leaves the cursor where it was.
					EraseScreen(2);
					CursorHome();
					break;
				case 0x1C: //FS
					CursorUp(1);
					break;
			}
		}

		private void ProcessC1ControlCharacterSet(char c)
		{
			switch ((byte)c)
			{
				case 0x4E: //SS2
					config.SS2 = true;
					break;
				case 0x4F: //SS3
					config.SS3 = true;
					break;
				case 0x50: //DSC
					config.DCS = true;
					this.config.DCS_string = "";
					break;
				case 0x51: //EC
					config.EC = true;
					break;
				case 0x5C: //ST
					// ST closes both a DCS and a privacy message, because either one may be open.
					config.ProcessDCS();		// End of Device Control Sequence
					config.ProcessPM();			// End of Privacy Message
					break;
				case 0x5E: //PM
					this.config.PM = true;
					this.config.PrivacyMessage = "";
					break;
				case 0x48: //HTS
				case 0x5B: //CSI
				case 0x5D: //OSC
					break;
				default:
					return;
			}
		}


		/// <summary>
		/// Plain control bytes outside escape mode. Returning false lets the base class treat the
		/// byte some other way.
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
					LineFeed();
					break;
				case 0x0D: //CR
					CarriageReturn();
					break;
				default:
					return false;
			}
			return true;
		}

		protected override void ProcessCSISequence(List<int> parameters, string intermediateChars, char finalChar)
		{
			// Missing parameters become 0; the called routines decide what 0 means.
			int param1 = 0;
			int param2 = 0;

			if (parameters.Count > 0) param1 = parameters[0];
			if (parameters.Count > 1) param2 = parameters[1];

			switch (finalChar)
			{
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
				case ('K'):
					EraseText(param1);
					break;
				case ('H'):						// Position cursor
					SetCursorPosition(param1, param2);
					break;
				case ('J'):
					EraseScreen(param1);		// ESC C used for Erase screen
					CursorHome();				// explisit CursorHome needed
					break;
				case ('P'):						// Delete Character
					DeleteCharacter(param1);
					break;
				case ('M'):						// Delete Line
					DeleteLine(param1);
					break;
				case ('L'):						// Insert Line
					InsertLine(param1);
					break;
				case ('Z'):						// Cursor Back Tab
					// Cursor Back Tab is handled as a one-column step back, not as a move to the
					// previous tab stop.
					CursorBackward(1);			// TDV2200 Untested
					break;
			}
		}

		/// <summary>
		/// SGR parameters are applied left to right, so in "1;0" the 0 clears the bold set just
		/// before it. Unknown codes are ignored.
		/// </summary>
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
	}
}
