/*
 * Json.NET date converter that writes and reads dates in the form 2026-12-11 12:30:05.
 */
using Newtonsoft.Json.Converters;

namespace EvotorIikoPlugin.Common.Converters
{
    public class MySqlDateTimeConverter : IsoDateTimeConverter
    {
        public MySqlDateTimeConverter()
        {
            DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        }
    }
}
