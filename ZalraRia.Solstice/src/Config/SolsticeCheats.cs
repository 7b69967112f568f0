using System;

namespace ZalraRia.Solstice.Config
{
    /// <summary>The catalogue's side of the cheats.</summary>
    public static class SolsticeCheats
    {
        /// <summary>The value a cheat takes effect with: its safe value while locked, otherwise
        /// the corrected value.</summary>
        public static T Effective<T>(SolsticeSetting<T> setting, bool locked, T value)
        {
            // Both checks run before the lock is read, so a non-cheat fails even while locked.
            if (setting is null) throw new ArgumentNullException(nameof(setting));
            if (setting.Scope != SettingScope.Cheat) throw new ArgumentException($"{setting.Id} is not a cheat.", nameof(setting));
            // While locked the stored value is ignored entirely and the cheat's safe value
            // applies.
            return locked ? setting.Safe : setting.Normalize(value);
        }
    }
}
