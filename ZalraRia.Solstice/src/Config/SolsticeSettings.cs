using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Solstice.Calendar;
using ZalraRia.Solstice.Effects;

namespace ZalraRia.Solstice.Config
{
	/// <summary>One Solstice setting: a known section and key, its scope and bounds. Settings are created through the factories below, so the catalogue is the single source for names, defaults and correction. A bad name or range fails at composition, not at runtime.</summary>
	public abstract class SolsticeSetting
	{
		/// <summary>The type of the setting's value.</summary>
		public abstract Type ValueType { get; }
		/// <summary>The default value, boxed.</summary>
		public abstract object DefaultValue { get; }
		/// <summary>The safe value of a cheat, boxed; null for every other setting.</summary>
		public abstract object SafeValue { get; }
		/// <summary>The lower bound, boxed; null when the setting has no range.</summary>
		public abstract object Minimum { get; }
		/// <summary>The upper bound, boxed; null when the setting has no range.</summary>
		public abstract object Maximum { get; }
		/// <summary>The corrected value of a boxed value; the default when the value has the wrong type.</summary>
		public abstract object NormalizeBoxed(object value);

		private protected SolsticeSetting(string section, string key, SettingScope scope, string description,
			IReadOnlyList<string> choices, bool hidden)
		{
			// Names must already be trimmed, so the Id built from them matches the stored key
			// exactly under the ordinal lookup.
			if (string.IsNullOrWhiteSpace(section) || section.Trim() != section) throw new ArgumentException("Expected a trimmed section name.", nameof(section));
			if (string.IsNullOrWhiteSpace(key) || key.Trim() != key) throw new ArgumentException("Expected a trimmed key.", nameof(key));
			if (!Enum.IsDefined(typeof(SettingScope), scope)) throw new ArgumentException("Unknown scope.", nameof(scope));
			if (string.IsNullOrWhiteSpace(description)) throw new ArgumentException("Expected a description.", nameof(description));
			// Checked here in the base so no factory, including Toggle with hidden set, can make
			// an invisible cheat.
			if (hidden && scope == SettingScope.Cheat) throw new ArgumentException($"{section}.{key}: a cheat cannot be hidden; cheats stay visible for review.", nameof(hidden));
			// A null list becomes the shared empty list, so Choices is never null.
			Section = section; Key = key; Scope = scope; Description = description; Choices = choices ?? NoChoices; Hidden = hidden;
		}

		private static readonly IReadOnlyList<string> NoChoices = Array.Empty<string>();

		/// <summary>The configuration section.</summary>
		public string Section { get; }
		/// <summary>The configuration key, unique within its section.</summary>
		public string Key { get; }
		/// <summary>The section-and-key identifier.</summary>
		public string Id => Section + "." + Key;
		/// <summary>Who may change it.</summary>
		public SettingScope Scope { get; }
		/// <summary>The description shown with the setting.</summary>
		public string Description { get; }
		/// <summary>The permitted names of an enumerated setting, in declared order. Empty for every other kind.</summary>
		public IReadOnlyList<string> Choices { get; }
		/// <summary>True when the setting is not shown in the settings windows. Never true for a cheat: cheats stay visible for review.</summary>
		public bool Hidden { get; }
		/// <summary>The section and key and the scope, for listings.</summary>
		public override string ToString() => $"{Id} ({Scope}{(Hidden ? ", hidden" : "")})";

		/// <summary>A boolean setting, shown as a toggle. A cheat must give its safe state, and its default must equal it.</summary>
		public static SolsticeSetting<bool> Toggle(string section, string key, bool defaultValue, SettingScope scope,
			string description, bool? safe = null, bool hidden = false)
			=> new(section, key, scope, description, defaultValue, safe, null, v => v, hidden: hidden);

		/// <summary>An integer setting with inclusive bounds, shown as an editable field. Values beyond the bounds are corrected rather than rejected.</summary>
		public static SolsticeSetting<int> Integer(string section, string key, int defaultValue, int min, int max, SettingScope scope, string description)
		{
			// Equal bounds are allowed and pin the setting to one value.
			if (min > max) throw new ArgumentException("Minimum above maximum.", nameof(min));
			// Clamping, not rejecting: with bounds 1 to 100, a stored 250 reads as 100 and a
			// stored 0 as 1.
			return new(section, key, scope, description, defaultValue, null, (min, max), v => Math.Min(max, Math.Max(min, v)));
		}

		/// <summary>A number setting with inclusive finite bounds, shown as an editable field. Values beyond the bounds are corrected rather than rejected; a value that is not a finite number falls back to the default.</summary>
		public static SolsticeSetting<float> Number(string section, string key, float defaultValue, float min, float max, SettingScope scope, string description)
		{
			// The negated form also rejects a NaN bound, since every comparison with NaN is false.
			if (!(min <= max) || float.IsInfinity(min) || float.IsInfinity(max)) throw new ArgumentException("Expected a finite range.", nameof(min));
			// NaN and infinities go to the default rather than a bound; a finite 12.5 on a 0 to 10
			// range reads as 10.
			return new(section, key, scope, description, defaultValue, null, (min, max), v => float.IsNaN(v) || float.IsInfinity(v) ? defaultValue : Math.Min(max, Math.Max(min, v)));
		}

		/// <summary>An enumerated setting, shown as the enum's own names. An unknown stored value falls back to the default.</summary>
		public static SolsticeSetting<TEnum> Choice<TEnum>(string section, string key, TEnum defaultValue, SettingScope scope, string description)
			where TEnum : struct, Enum
			=> new(section, key, scope, description, defaultValue, null, null, v => Enum.IsDefined(typeof(TEnum), v) ? v : defaultValue, Enum.GetNames(typeof(TEnum)));

		/// <summary>An enumerated cheat, shown as the enum's own names. The safe value is also the default; an unknown stored value falls back to it.</summary>
		public static SolsticeSetting<TEnum> CheatChoice<TEnum>(string section, string key, TEnum safe, string description)
			where TEnum : struct, Enum
			=> new(section, key, SettingScope.Cheat, description, safe, safe,
				null, v => Enum.IsDefined(typeof(TEnum), v) ? v : safe,
				Enum.GetNames(typeof(TEnum)));

		/// <summary>A free-text setting, passed through the caller's normaliser. Text is not offered for cheats.</summary>
		public static SolsticeSetting<string> Text(string section, string key, string defaultValue, SettingScope scope, string description, Func<string, string> normalize, bool hidden = false)
		{
			// Text has no built-in rule, so the caller's normaliser is the only correction and
			// must be present.
			if (normalize is null) throw new ArgumentNullException(nameof(normalize));
			return new(section, key, scope, description, defaultValue, null, null, normalize, hidden: hidden);
		}
	}

	/// <summary>One setting with its type: bool, int, float, string or an enum. The constructor validates the names, the default and, for a cheat, the safe value.</summary>
	public sealed class SolsticeSetting<T> : SolsticeSetting
	{
		private readonly Func<T, T> normalize;
		private readonly bool hasSafe;
		private readonly (T Min, T Max)? range;

		internal SolsticeSetting(string section, string key, SettingScope scope, string description,
			T defaultValue, object safe, (T, T)? range, Func<T, T> normalize, IReadOnlyList<string> choices = null, bool hidden = false)
			: base(section, key, scope, description, choices, hidden)
		{
			// The normaliser is stored before it is used to check the default below.
			this.normalize = normalize ?? throw new ArgumentNullException(nameof(normalize));
			this.range = range;
			// A default the rule would change fails here, at composition; a default of 12 on a 1
			// to 100 range is accepted, 0 is not.
			if (!EqualityComparer<T>.Default.Equals(normalize(defaultValue), defaultValue)) throw new ArgumentException($"{Id}: the default is outside its own rule.", nameof(defaultValue));
			Default = defaultValue;
			// Only a cheat carries a safe value, and it must equal the default, so a new
			// installation starts with the cheat inert.
			if (scope == SettingScope.Cheat)
			{
				if (safe == null) throw new ArgumentException($"{Id}: a cheat needs a safe value.", nameof(safe));
				// The cast throws if the boxed safe value is not a T.
				if (!EqualityComparer<T>.Default.Equals(defaultValue, (T)safe)) throw new ArgumentException($"{Id}: a cheat must default to its safe value.", nameof(defaultValue));
				Safe = (T)safe; hasSafe = true;
			}
			else
			{
				if (safe != null) throw new ArgumentException($"{Id}: only cheats have a safe value.", nameof(safe));
				// Non-cheats report Default as Safe, but SafeValue still returns null for them
				// through hasSafe.
				Safe = defaultValue;
			}
		}

		/// <summary>The value a new installation uses.</summary>
		public T Default { get; }

		/// <summary>The safe value of a cheat; Default for every other setting.</summary>
		public T Safe { get; }

		/// <summary>The bounded value: booleans unchanged, enums their names only, numbers clamped to their range, text through its normaliser.</summary>
		public T Normalize(T value) => normalize(value);

		/// <inheritdoc />
		public override Type ValueType => typeof(T);
		/// <inheritdoc />
		public override object DefaultValue => Default;
		/// <inheritdoc />
		public override object SafeValue => hasSafe ? Safe : null;
		/// <inheritdoc />
		public override object Minimum => range.HasValue ? range.Value.Min : null;
		/// <inheritdoc />
		public override object Maximum => range.HasValue ? range.Value.Max : null;
		/// <inheritdoc />
		public override object NormalizeBoxed(object value) => value is T typed ? Normalize(typed) : Default;
	}

	/// <summary>The catalogue of Solstice settings.</summary>
	public static class SolsticeSettings
	{
		/// <summary>The setting with this section-and-key name, or null for an unknown one.</summary>
		public static SolsticeSetting Find(string id) => id is not null && ById.TryGetValue(id, out var found) ? found : null;

		/// <summary>The menu section of this Solstice cheat.</summary>
		public static CheatCategory CategoryOf(SolsticeSetting cheat)
			=> ReferenceEquals(cheat, Cheats.SeasonOverride) ? CheatCategory.World
				: throw new ArgumentException(cheat?.Id + " is not a Solstice cheat.", nameof(cheat));

		/// <summary>The protection rules from the settings.</summary>
		public static Effects.ProtectionRules RulesFrom(Func<SolsticeSetting<bool>, bool> toggle)
			=> new(toggle(Protection.ShieldProtects), toggle(Protection.ShieldWinterOnly));

		/// <summary>The season calendar from the chosen season lengths.</summary>
		public static SeasonCalendar CalendarFrom(Func<SolsticeSetting<int>, int> days)
			=> SeasonEffects.CalendarOf(season => days(Calendar.DaysIn(season)));

		// General
		/// <summary>The general switch.</summary>
		public static GeneralSettings General { get; } = new();
		/// <summary>The calendar lengths.</summary>
		public static CalendarSettings Calendar { get; } = new();
		/// <summary>The seasonal effects, one group per season.</summary>
		public static SeasonSettingGroups Seasons { get; } = new();
		/// <summary>Crop protection.</summary>
		public static ProtectionSettings Protection { get; } = new();
		/// <summary>Season status, warm clothes and cooling foods.</summary>
		public static ClimateSettings Climate { get; } = new();
		/// <summary>Notices.</summary>
		public static NoticeSettings Notices { get; } = new();
		/// <summary>Sight.</summary>
		public static VisualSettings Visuals { get; } = new();
		/// <summary>Music.</summary>
		public static MusicSettings Music { get; } = new();
		// Cheats
		/// <summary>The cheats.</summary>
		public static CheatSettings Cheats { get; } = new();

		/// <summary>Everything, in presentation order.</summary>
		public static IReadOnlyList<SolsticeSetting> All { get; } = Enumerable.Empty<SolsticeSetting>()
			.Concat(General.Entries()).Concat(Calendar.Entries()).Concat(Seasons.Entries()).Concat(Protection.Entries())
			.Concat(Climate.Entries()).Concat(Notices.Entries()).Concat(Visuals.Entries()).Concat(Music.Entries()).Concat(Cheats.Entries())
			.ToList().AsReadOnly();

		/// <summary>
		/// Built after All, which static initialisers reach in textual order; a repeated
		/// section-and-key fails here with a duplicate-key exception.
		/// </summary>
		private static readonly Dictionary<string, SolsticeSetting> ById =
			All.ToDictionary(s => s.Id, StringComparer.Ordinal);
	}
}
