/*
 * Routes data writes to a register selected beforehand, so soundReg must be called before
 * soundData. Register 14 sets the display's scroll register, every other register ignores the
 * write, and reads always return 0xFF.
 */
using Emulated.HW.TikiData.Video;
using Emulated.Lib;
using System;

namespace Emulated.HW.TikiData.Sound;

public class TikiSound
{
  
    byte currentRegister;
    TikiDisplay _display;

    public TikiSound(TikiDisplay display)
    {
        _display = display;
    }


    public void soundReg(byte value)
    {
        currentRegister = value;
    }

    public void soundData(byte value)
    {
        // Write data to preselected register
        try
        {
            // currentRegister keeps its value, so later soundData calls keep going to the same
            // register until soundReg changes it.
            switch (currentRegister)
            {
                case 14:
                    _display.WriteScrollRegister(value);    //this is scroll register
                    break;
                case 15:
                    break;
            }
        }
        catch (Exception e)
        {
            Logger.Log("Exception in soundData: " + e.ToString(), Logger.LogLevel.debug);
            return;
        }
        return;
    }

    public byte getSoundData()
    {
        switch (currentRegister)
        {

            default:
                return 0xFF;
        }
    }
}
