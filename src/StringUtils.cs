/*
 * Turns a past timestamp into a rough English "N units ago" phrase.
 */
using System;

namespace QuaviRa.Launcher
{
    public static class StringUtils
    {
        public static string TimeAgo(DateTime pastDateTime)
        {
            // The elapsed time is measured against UtcNow, so pastDateTime is expected in UTC. A
            // future time gives a negative span and lands in the seconds branch.
            TimeSpan timeSpan = DateTime.UtcNow - pastDateTime;

            if (timeSpan.TotalSeconds < 60)
                return $"{(int)timeSpan.TotalSeconds} seconds ago";

            if (timeSpan.TotalMinutes < 60)
                return $"{(int)timeSpan.TotalMinutes} minutes ago";

            if (timeSpan.TotalHours < 24)
                return $"{(int)timeSpan.TotalHours} hours ago";

            if (timeSpan.TotalDays < 7)
                return $"{(int)timeSpan.TotalDays} days ago";

            // Weeks and months are whole-number divisions by 7 and 30 days: 29 days gives "4 weeks
            // ago" and 45 days gives "1 months ago". The unit is always plural.
            if (timeSpan.TotalDays < 30)
                return $"{(int)(timeSpan.TotalDays / 7)} weeks ago";

            if (timeSpan.TotalDays < 365)
                return $"{(int)(timeSpan.TotalDays / 30)} months ago";

            return $"{(int)(timeSpan.TotalDays / 365)} years ago";
        }
    }




}
