using Emulated.HW.Common;

namespace Emulated.HW.IEC
{
    /// <summary>
    /// Per-device protocol state: addresses, buffers, send position and the last error.
    /// </summary>
    class DeviceState
    {   
        internal IECDeviceRole deviceRole;
        internal IECBusMode busMode;

        // What is the device primary and secondary addresses (since we need them)
        internal byte Device;
        internal byte SecondaryDevice;



        public int sendPos; // Position in send buffer
        public int sendLen; // Len of send buffer
        internal SendState sendState;
        


        internal EOIState eoiState;


        internal ProtocolFlags flags = new ProtocolFlags();

        // Buffer for received commands
        internal CommandBuffer commandbuffer = new CommandBuffer();
        // Buffer for received date
        internal DataBuffer databuffer = new DataBuffer();
        // Buffer for data sent to the host
        internal SendBuffer sendBuffer = new SendBuffer();
        internal CbmDosErrorCodes errorCode = CbmDosErrorCodes.ERROR_OK;

        /// <summary>
        /// errorCode, eoiState, busMode, sendState and the command and data buffers are all kept
        /// through Clear.
        /// </summary>
        public void Clear()
        {
            deviceRole = IECDeviceRole.IDLE;
            Device = 0;
            SecondaryDevice = 0;
            sendBuffer.Clear();
            sendPos = 0;
            sendLen = 0;
            flags.Clear();
        }

        internal void SetError(CbmDosErrorCodes err)
        {
            errorCode = err;
        }

        internal void SetSendBuffer(byte[] buffer)
        {
            sendBuffer.SetBuffer(buffer);
            // On null, the buffer is emptied but sendPos and sendLen keep their old values.
            if (buffer != null)
            {
                sendPos = 0;
                sendLen = buffer.Length;
            }
        }
    }
}
