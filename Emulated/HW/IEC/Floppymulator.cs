/*
 * Implements a disk-drive device on top of IECDeviceBase that only logs parsed commands and
 * answers every file open with a success status and one fixed byte array. FileOpen sets the error
 * code to OK before loading the send buffer through DeviceState.SetSendBuffer, which resets the
 * send position and length for the transfer.
 */
using System;

namespace Emulated.HW.IEC
{
    public class Floppymulator : IECDeviceBase
    {

        public Floppymulator() : base()
        {
        }

        internal override void ParseCommand(DeviceState state)
        {
            IECDebug.Log("ParseCommand '" + state.commandbuffer.GetCommand() + "'", IECDebugLog.APPLICATION);
        }

        internal override void FileOpen(DeviceState state)
        {
            // Cleared before the send so a prior error does not carry into this open.
            state.SetError(CbmDosErrorCodes.ERROR_OK);
            IECDebug.Log($"FileOpen '{state.commandbuffer.GetCommand()}' Channel {state.SecondaryDevice}", IECDebugLog.APPLICATION);

            
            state.SetSendBuffer (send_filename(""));
            return;
        }

        /// <summary>
        /// Ignores cmd and returns a newly allocated array with the same fixed contents on every
        /// call.
        /// </summary>
        Byte[] send_filename(string cmd)
        {
            return new byte[] { 255, 1, 8, 11, 8, 0, 3, 158, 50, 48, 54, 49, 0, 0,
                    0, 120, 162, 0, 169, 255, 133, 0, 133, 1, 165, 1, 41, 128, 208, 3, 76, 119, 8, 232, 169
         , 0, 133, 0, 165, 1, 41, 128, 208, 3, 76, 119, 8, 232, 169, 00, 133, 1, 165, 1, 41, 128
         , 208, 3, 76, 119, 8, 232, 169, 255, 133, 0, 169, 0, 133, 1, 165, 1, 41, 128, 240, 3
         , 76, 119, 8, 232, 169, 0, 133, 0, 165, 1, 41, 128, 240, 3, 76, 119, 8, 232, 169
         , 255, 133, 01, 165, 01, 41, 128, 240, 3, 76, 119, 8, 232, 169, 05, 141, 32, 208, 162
         , 0, 142, 255, 215, 76, 116, 8, 138, 24, 105, 48, 141, 0, 4, 162, 255, 142, 255, 215
         , 238, 32, 208, 76, 131, 8 };

        }

        bool parse_path(string cmd, path_t path, string fname, int v)
        {
            return false;
        }

        void open_buffer(Byte secondaryDevice)
        {
        }

        void load_directory(Byte secondaryDevice)
        {
        }

    }
}
