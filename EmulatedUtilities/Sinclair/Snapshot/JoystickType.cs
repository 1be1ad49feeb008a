/*
 * Joystick layouts that a snapshot can name.
 */
namespace EmulatedUtilities.Sinclair.Snapshot;

public enum JoystickType
{
    Cursor_Protek_AGF,
    Kempston,
    Sinclair_2_Left,
    Sinclair_2_Right
}
