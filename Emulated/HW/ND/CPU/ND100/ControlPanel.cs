/*
 * Emulates the CPU operator panel: it maps front-panel buttons to run-state changes in the CPU
 * registers and answers commands written to the PANC register by setting PANS. Every processing
 * method does nothing until InitialiseCpuPanel has run. A PANC command takes a function code, a
 * read flag and a data byte. Clock commands read or replace one byte of the seconds or days
 * counters, which are recomputed from the host clock before each command.
 */
using Emulated.Lib;

namespace Emulated.HW.ND.CPU.ND100 {
	public class ControlPanel {
		private CpuND100 _cpu;
		private ControlPanelRegs _cpRegs;

		public ControlPanel(CpuND100 cpu) {
			_cpu = cpu;
			_cpRegs = new ControlPanelRegs();
		}

		/// <summary>
		/// Gates ProcessPanelButton, ProcessTerminalPanc and ProcessTerminalLamp; they return at
		/// once until InitialiseCpuPanel sets it.
		/// </summary>
		private bool cpuControlPanelInitialized = false;
		private PanelLockKeyState cpuControlPanelLockKey=PanelLockKeyState.ON;

		internal void InitialiseCpuPanel() {
			// Plain assignment clears every other PANS bit before the OR below adds bit 14.
			_cpu.regs.PANS = 1 << 15; // Set STB to true!
			_cpu.regs.PANS |= 1 << 14; // TO
			cpuControlPanelInitialized = true;
		}

		internal void TickCpuPanel() {
			// A STOP set by the panel button lasts only until the next tick, which turns it into
			// OPCOM.
			if (_cpu.regs.runState == Registers.STATE.STOP) {
				_cpu.regs.runState = Registers.STATE.OPCOM; //Stop is switched to opcom
			}
		}

		private enum StatusIndicators {
			PowerOn,
			RUN,
			OPCOM,
		}
		private enum PanelLockKeyState { LOCK, ON, STANDBY }

		internal enum PanelButton {
			MCL,
			STOP,
			LOAD,
			OPCOM,
		}
		
		
		internal void ProcessPanelButton(PanelButton btn) {
			if (cpuControlPanelInitialized==false) {
				return;
			}
        
			Logger.Log($"[TERMINAL] Button [{btn}] pressed", Logger.LogLevel.INFO);

			switch (btn) {
				case PanelButton.OPCOM:
					_cpu.regs.runState = Registers.STATE.OPCOM;
					break;
				case PanelButton.LOAD:
					_cpu.regs.runState = Registers.STATE.RUN;
					break;
				case PanelButton.STOP:
					_cpu.regs.runState = Registers.STATE.STOP;
					break;
				// MCL is logged above but changes no state.
				case PanelButton.MCL:
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Member order gives the numeric codes 0 to 7 that PANC bits 10..8 select, for example 5
		/// is UpdateHighSeconds.
		/// </summary>
		private enum PFUNC {
			Illegal,

			FutureExtenstion,
			MessageAppend,
			MessageControl,

			UpdateLowSeconds,
			UpdateHighSeconds,
			UpdateLowDays,
			UpdateHighDays,
		}

		

		internal void ProcessTerminalPanc() {
			if (cpuControlPanelInitialized==false) {
				return;
			}

			//First check the double-use register (ND-60.012.01 pdf page 75
			PFUNC requestedFunction=((PFUNC)(_cpu.regs.PANC >> 8) & (PFUNC)(0b0111)); //PT<2:0>
			bool isRead= (_cpu.regs.PANC & (1 << 13)) !=0;
			ushort data = (ushort)(_cpu.regs.PANC & 0xff);
			ushort data2 = 0;

			Logger.Log($"Processing terminal PANC. PANC= {requestedFunction} IsRead={isRead} WPAN={data}",Logger.LogLevel.DEBUG);
			// Because time is recomputed here, a byte written by one command lasts only until the
			// next PANC command.
			_cpRegs.UpdateMachineTime();
			
			//see ND-60.012.01 section 6.1.1.3 (pdf page 75)
			switch (requestedFunction) {
				case PFUNC.MessageAppend:
					_cpu.regs.PANS = 0xD200;
					break;
				case PFUNC.MessageControl:
					_cpu.regs.PANS = 0xD300;
					break;
				case PFUNC.UpdateLowSeconds:
					if (isRead) {
						data2=(ushort)(_cpRegs.Seconds & 0xFF);
						// Read replies set bit 13 above the write reply, 0xF4 versus 0xD4, with
						// the requested byte in the low half.
						_cpu.regs.PANS = 0xF400 | data2;
					} else {
						
						// Keeps the high byte and replaces the low one: Seconds 0x1234 with data
						// 0x56 becomes 0x1256.
						_cpRegs.Seconds &= 0xFF00;
						_cpRegs.Seconds |= (ushort)data;

						_cpu.regs.PANS = 0xD400;
					}
					break;
				case PFUNC.UpdateHighSeconds:
					if (isRead) {
						data2 = (ushort)((_cpRegs.Seconds >> 8 )& 0xFF);
						_cpu.regs.PANS = 0xF500 | data2;
					} else {

						_cpRegs.Seconds &= 0x00FF;
						_cpRegs.Seconds |= (ushort)(data<<8);

						_cpu.regs.PANS = 0xD500;
					}
					break;
				case PFUNC.UpdateLowDays:
					if (isRead) {
						data2 = (ushort)((_cpRegs.Days ) & 0xFF);
						_cpu.regs.PANS = 0xF600 | data2;
					} else {

						_cpRegs.Days &= 0xFF00;
						_cpRegs.Days |= (ushort)(data);

						_cpu.regs.PANS = 0xD600;
					}
					break;
				case PFUNC.UpdateHighDays:
					if (isRead) {
						data2 = (ushort)((_cpRegs.Days >> 8) & 0xFF);
						_cpu.regs.PANS = 0xF700 | data2;
					} else {

						_cpRegs.Days &= 0x00FF;
						_cpRegs.Days |= (ushort)(data << 8);
						_cpu.regs.PANS = 0xD700;
					}
					break;
				case PFUNC.Illegal:
				case PFUNC.FutureExtenstion:
					break;
			}

			Logger.Log($"Processing terminal PANC. Command = {requestedFunction} Result={_cpu.regs.PANS.Num2Str()}", Logger.LogLevel.DEBUG);
		}

		internal void ProcessTerminalLamp() {
			if (cpuControlPanelInitialized==false) {
				return;
			}
			Logger.Log($"Processing terminal LMP. LMP =  {_cpu.regs.LMP}",Logger.LogLevel.INFO);
		}

	}
}
