// Stand-in for the vendor's Utility library: date helpers.
namespace Jalrinix.Utility.Date
{
    public static class DateTimeExtensions
    {
        /// <summary>The day's first moment.</summary>
        public static DateTime Begin(this DateTime date) => date.Date;

        /// <summary>The day's last moment.</summary>
        public static DateTime End(this DateTime date) => date.Date.AddDays(1).AddTicks(-1);
    }
}
