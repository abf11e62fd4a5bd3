/*
 * Adds a StringBuilder helper that puts one argument into a format string and appends the result
 * followed by a line terminator.
 */
using System.Text;

namespace Fenrivio.Util
{
    public static class Extensions
    {
        public static void AppendFormatLine(this StringBuilder sb, string format, object arg0)
        {
            sb.AppendLine(string.Format(format, arg0));
        }
    }
}
