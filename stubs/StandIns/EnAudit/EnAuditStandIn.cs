// Stand-in for the EnAudit energy data service (cfg/enaudit.json EnAuditUrl): the readings of a
// plant between start and stop at the granularity asked, for the token and plant the caller
// names. The readings are a fixed daily load curve, so the same period always gives the same data.
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;
using StandIns.Http;

namespace StandIns.EnAudit
{
    /// <summary>
    /// Handle accepts only GET api/plants/{plant}/data with the configured bearer token and plant,
    /// reads start and stop as UTC, and steps from start by 15 minutes, an hour, a day or a month
    /// until stop. Each point gives Load at its start and the energy of its interval summed over
    /// 15-minute slices, with the last slice cut at stop. A period needing more than MaxPoints
    /// points gives a 400.
    /// </summary>
    public class EnAuditStandIn : HttpStandIn
    {
        private readonly string _token;
        private readonly string _plantId;
        public const int MaxPoints = 10000;

        public EnAuditStandIn(int port, string token, string plantId) : base("enaudit", port)
        {
            _token = token;
            _plantId = plantId;
        }

        private static StandInResponse Error(int status, string message) =>
            StandInResponse.Json(status, new JObject { ["status"] = status, ["error"] = message });

        /// <summary>Average power in kW at a time of day: a base load with a daytime peak.</summary>
        public static double Load(DateTime t)
        {
            double hour = t.Hour + t.Minute / 60.0;
            double day = hour >= 7 && hour <= 19 ? 8.0 * Math.Sin(Math.PI * (hour - 7) / 12.0) : 0.0;
            return Math.Round(2.5 + day, 3);
        }

        protected override StandInResponse Handle(StandInRequest request)
        {
            if (request.Header("Authorization") != "Bearer " + _token)
                return Error(401, "invalid token");
            var seg = request.Segments();
            if (request.Method != "GET" || seg.Length != 4 || seg[0] != "api" || seg[1] != "plants" || seg[3] != "data")
                return Error(404, "unknown resource " + request.Path);
            if (seg[2] != _plantId)
                return Error(404, "plant " + seg[2] + " not found");

            request.Query.TryGetValue("start", out var startText);
            request.Query.TryGetValue("stop", out var stopText);
            request.Query.TryGetValue("granularity", out var granularity);
            if (!DateTime.TryParse(startText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var start)
                || !DateTime.TryParse(stopText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var stop))
                return Error(400, "start and stop must be dates");
            if (stop <= start)
                return Error(400, "stop must follow start");

            Func<DateTime, DateTime> next;
            switch ((granularity ?? "").ToUpperInvariant())
            {
                case "INSTANT": next = t => t.AddMinutes(15); break;
                case "HOUR": next = t => t.AddHours(1); break;
                case "DAY": next = t => t.AddDays(1); break;
                case "MONTH": next = t => t.AddMonths(1); break;
                default: return Error(400, "granularity must be INSTANT, HOUR, DAY or MONTH");
            }

            var data = new JArray();
            for (DateTime t = start; t < stop; t = next(t))
            {
                if (data.Count >= MaxPoints)
                    return Error(400, "too many points: narrow the period or raise the granularity");
                DateTime end = next(t) < stop ? next(t) : stop;
                // Energy of the interval: the load sampled every 15 minutes.
                double kwh = 0;
                for (DateTime s = t; s < end; s = s.AddMinutes(15))
                    kwh += Load(s) * Math.Min(15, (end - s).TotalMinutes) / 60.0;
                data.Add(new JObject
                {
                    ["timestamp"] = t.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                    ["power_kw"] = Load(t),
                    ["energy_kwh"] = Math.Round(kwh, 3),
                });
            }
            return StandInResponse.Json(200, new JObject
            {
                ["plant"] = _plantId,
                ["start"] = start.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                ["stop"] = stop.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                ["granularity"] = granularity.ToUpperInvariant(),
                ["data"] = data,
            });
        }
    }
}
