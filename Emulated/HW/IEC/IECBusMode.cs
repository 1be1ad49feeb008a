/*
 * States of the bus-handling state machine, numbered from 0 in declaration order, with INIT as the
 * zero default.
 */
namespace Emulated.HW.IEC
{
    public enum IECBusMode
    {
        INIT,

        /* physical layer use cases */
        IDLE,
        FOUND_ATN,
        ATN_ACKED,
        ATN_PROCESS_COMMAND,
        EOI_HAPPENED,
        EOI_ACKED,

        /* device address data link layer */
        FOR_THIS_DEVICE,
        NOT_THIS_DEVICE,
        ATN_FINISH,
        ATN_PROCESS,

        /* serial layer use cases */
        BUS_CLEANUP,
        READ_BYTE,
        ACK_READ_BYTE,
        SEND_EOI,
        WRITE_BYTE,
        UNDO_TURNAROUND,

        /// <summary>
        /// WAIT_FOR_TIMEOUT sits between the serial-layer states and the listener block, taking the
        /// next value in sequence.
        /// </summary>
        WAIT_FOR_TIMEOUT,

        /// <summary>
        /// Listener and talker states each form a consecutive block, and inserting a member
        /// anywhere shifts the value of every state after it.
        /// </summary>
        HANDLE_LISTENER,
        HANDLE_LISTENER_DEBOUNCE1,
        HANDLE_LISTENER_DEBOUNCE2,
        HANDLE_LISTENER_GETCHAR,
        HANDLE_LISTENER_BYTE_RECEIVED,

        HANDLE_TALKER,
        HANDLE_TALKER_WAIT_FOR_LISTENER,
        HANDLE_TALKER_DEBOUNCE1,
        HANDLE_TALKER_DEBOUNCE2,
        HANDLE_TALKER_WRITECHAR,
        HANDLE_TALKER_BYTE_SENT,
    }
}
