/*
 * The four seasons in calendar order; Seasons and SeasonCalendar index by their values 0 to 3.
 */
namespace ZalraRia.Solstice.Calendar
{
    public enum Season
    {
        Spring,
        Summer,
        Fall,
        Winter,
    }
}
