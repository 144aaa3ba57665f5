// Stand-in for Chilkat (chilkat-x64 / ChilkatDnCore): Chilkat.CkDateTime, a moment kept in UTC.
using System;
using System.Globalization;

namespace Chilkat
{
    public class CkDateTime
    {
        private DateTime _utc = DateTime.UtcNow;

        internal bool SetFromUnixTime(bool bLocal, long t)
        {
            _utc = DateTimeOffset.FromUnixTimeSeconds(t).UtcDateTime;
            return true;
        }

        /// <summary>
        /// ISO 8601 (a time without zone is taken as UTC) or RFC 822 text.
        /// </summary>
        internal bool SetFromText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;
            text = text.Trim();
            if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset dto))
            {
                _utc = dto.UtcDateTime;
                return true;
            }
            if (DateTime.TryParseExact(text, "ddd, dd MMM yyyy HH:mm:ss zzz", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime rfc))
            {
                _utc = DateTime.SpecifyKind(rfc, DateTimeKind.Utc);
                return true;
            }
            return false;
        }

        /// <summary>The moment as a DateTime, in local time when bLocal is true, else in UTC.</summary>
        public DateTime GetAsDateTime(bool bLocal)
        {
            return bLocal ? _utc.ToLocalTime() : DateTime.SpecifyKind(_utc, DateTimeKind.Utc);
        }
    }
}
