using System;
using Emulated.Lib;
namespace Emulated.HW.ND.CPU.ND100 {
	internal class ControlPanelRegs {
		public ushort Seconds { get; set; } //seconds since midnight
		public ushort Days { get; set; } //days since 1. jan 1979

		public ControlPanelRegs() {
			UpdateMachineTime();
		}

		internal void UpdateMachineTime() {
			//Assume that machine started at 1979 thus agreeing with EPOQ
			DateTime orgTimestamp = new DateTime(1979, 1, 1, 0, 0, 0);
			DateTime currentDate = DateTime.Now;
			
			// The host date is shifted back 28 years before counting from the 1979 epoch.
			currentDate = currentDate.AddYears(-28);//Needed to match date representation in EPOQ
			
			var fromDate= new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, 0, 0, 0);
			TimeSpan timeSpanDays=currentDate-orgTimestamp;
			
			// Truncated to whole days; the half-day bit comes from the hour below.
			int daysSinceJan79 = (int)timeSpanDays.TotalDays;
				
			//Format is Days is the day counter to 1. Jan 1979 and half days.
			Days = (ushort)daysSinceJan79;
			// Days counts half-days: twice the whole days, plus one after noon.
			Days *= 2;
			//Check if it's after midday
			if (currentDate.Hour > 11) {
				Days++;
				// After noon the clock restarts from zero, so Seconds stays below 43200 and fits a
				// ushort.
				currentDate=currentDate.AddHours(-12);
			}
			TimeSpan timeSpanSeconds = currentDate - fromDate;
			int secondssSinceMidnight = (int)timeSpanSeconds.TotalSeconds;

			Seconds =(ushort)secondssSinceMidnight;
			
			Logger.Log($"TimeCalculation Days ={Days} seconds={Seconds}",Logger.LogLevel.DEBUG);
		}
	}
}
