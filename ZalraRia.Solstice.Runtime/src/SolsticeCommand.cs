/*
 * Adds a Jotunn console command that prints the current season status. Execute yields localized
 * lines, and Run prints each one when the game console exists. Any first argument other than
 * "status" gets help. Otherwise it reports inactive, waiting or the season with its day counts, in
 * that order of checks, using the override wording while a held season is set.
 */
using System.Collections.Generic;
using ZalraRia.Solstice.Config;
using ZalraRia.Solstice.Integration;
using ZalraRia.Solstice.Localization;
using Jotunn.Entities;

namespace ZalraRia.Solstice.Runtime
{
    public sealed class SolsticeCommand : ConsoleCommand
    {
        #region Fields

        public const string CommandName = "solstice";

        #endregion
        #region Properties

        public override string Name { get { return CommandName; } }
        public override string Help { get { return "Solstice seasons: status."; } }

        #endregion
        #region Methods

        public override void Run(string[] args)
        {
            foreach (var line in Execute(args)) Console.instance?.Print(line);
        }

        private static IEnumerable<string> Execute(string[] args)
        {
            // No arguments behaves the same as "status"; the comparison ignores case.
            if (args.Length > 0 && !string.Equals(args[0], "status", System.StringComparison.OrdinalIgnoreCase))
            {
                yield return SolsticeText.Text("cmd_help");
                yield break;
            }
            var view = SolsticeSeasons.View;
            if (Plugin.Settings == null || !SolsticeModules.Active(SolsticeModule.Seasons))
            {
                yield return SolsticeText.Text("cmd_inactive");
                yield break;
            }
            // Settings and module activity are checked before availability, so an inactive plugin
            // never reports waiting.
            if (!view.Available)
            {
                yield return SolsticeText.Text("cmd_waiting");
                yield break;
            }
            var season = SolsticeText.Text(SolsticeTextKeys.SeasonName((Calendar.Season)view.Season));
            yield return SolsticeText.Format(
                SolsticeSeasons.Held.HasValue ? "cmd_status_override" : "cmd_status",
                season, view.DayInSeason, view.DaysInSeason);
        }

        #endregion
    }
}
