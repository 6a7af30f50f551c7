/*
 * Turns an analytics event enum value into its event-type string by lower-casing only the first
 * character and keeping the rest as written.
 */
using System.Globalization;

namespace CommunityInstaller.Analytics
{
    public static class AnalyticEventsExtensions
    {
        public static string GetEventType(this AnalyticEvents analyticEvent)
        {
            var name = analyticEvent.ToString();
            return name.ToLower(CultureInfo.InvariantCulture).Substring(0, 1) + name.Substring(1);
        }
    }
}
