/*
 * Lists seasons in calendar order and steps between them cyclically, so Next(Winter) is Spring.
 * Adding Count keeps Previous(Spring) non-negative, giving Winter.
 */
namespace ZalraRia.Solstice.Calendar
{
    public static class Seasons
    {
        public const int Count = 4;

        public static readonly Season[] All =
        {
            Season.Spring,
            Season.Summer,
            Season.Fall,
            Season.Winter,
        };

        public static Season Next(Season season)
        {
            return (Season)(((int)season + 1) % Count);
        }

        public static Season Previous(Season season)
        {
            return (Season)((Count + (int)season - 1) % Count);
        }
    }
}
