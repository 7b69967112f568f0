/*
 * Enumerations for module identifiers and yield reasons; YieldReason defaults to None.
 */
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Config;

namespace ZalraRia.Solstice.Integration
{
    public enum SolsticeModule
    {
        Seasons,
    }

    public enum YieldReason
    {
        None,
        TempestEvent,
        ForcedEnvironment,
    }
}
