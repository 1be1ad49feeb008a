namespace Emulated.HW.MOS.SID
{
    /// <summary>
    /// Envelope phase: frozen, attack, decay or release, set explicitly to 0 to 3.
    /// </summary>
    public enum _m6581_env_state_t
    {
        M6581_ENV_FROZEN = 0,
        M6581_ENV_ATTACK = 1,
        M6581_ENV_DECAY = 2,
        M6581_ENV_RELEASE = 3
    }
}
