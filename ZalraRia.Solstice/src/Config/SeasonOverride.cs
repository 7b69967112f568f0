/*
 * Enumerations for the season override, setting scope and cheat category; the override's default
 * is Off.
 */
namespace ZalraRia.Solstice.Config
{
    public enum SeasonOverride
    {
        Off,
        Spring,
        Summer,
        Fall,
        Winter
    }

    public enum SettingScope
    {
        Local,
        ServerAuthoritative,
        Cheat
    }

    public enum CheatCategory
    {
        Personal,
        World
    }
}
