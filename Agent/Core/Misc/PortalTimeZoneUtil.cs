/*
 * Builds a list of time zones once, each named by a portal zone name, and maps host zone names
 * onto those names so that times can be converted to and from the portal's zones. The static
 * constructor first gathers the host's zones. It then adds Windows-id zones rebuilt from IANA data
 * where the host lacks them, picks one zone per portal name by Windows id, and wraps each as a
 * custom zone whose id and display name are that portal name. ReturnPortalTimezone turns a Windows
 * display name, Windows id or mappable IANA id into a portal name, and the lookup methods match it
 * against the shared list by exact id. A portal name whose source zone was never found is absent
 * from the list, so lookups by it find nothing.
 */
using System;
using System.Collections.Generic;
using TimeZoneConverter;

namespace Agent.Core.Misc
{
    public static class PortalTimeZoneUtil
    {
        /// <summary>
        /// Holds the portal zones, each with the portal name as both Id and display name, sorted by
        /// UTC offset when the constructor ran. Only the static constructor fills it. Because it is
        /// a public mutable field, a change made through it, or through the list OutputTimezones
        /// returns, is seen by every caller.
        /// </summary>
        public static List<TimeZoneInfo> customTimeZoneInfos;

        /// <summary>
        /// Runs once, before the first use of any member. The steps must stay in this order: the
        /// portal table searches a list that already holds the IANA-built zones, and the final loop
        /// reads ianaRules filled earlier. If anything here throws, for example
        /// CreateCustomTimeZone rejecting a rule set, every later use of the class fails with a
        /// TypeInitializationException.
        /// </summary>
        static PortalTimeZoneUtil()
        {
            // Working list of every candidate zone, searched by exact, case-sensitive Id. It is
            // local, so only the portal-named copies outlive the constructor.
            List<TimeZoneInfo> timeZoneInfos = new List<TimeZoneInfo>();
            // Created before any lookup, so the field is an empty list rather than null even when
            // no portal zone is found.
            customTimeZoneInfos = new List<TimeZoneInfo>();
            // Host zones go in first, so the check below adds an IANA-built zone only for a
            // Windows id the host does not already know.
            foreach (var z in TimeZoneInfo.GetSystemTimeZones())
            {
                timeZoneInfos.Add(z);
            }
            // Mono on Linux names its zones by IANA id, so each Windows id missing here is added
            // from its IANA zone (the package also maps the old id "Kamchatka Standard Time" that
            // the table below uses). Mono gives one rule per period, each ending on the day the next
            // starts, which CreateCustomTimeZone refuses: only the daylight periods are kept, and
            // periods that meet are joined. Its last rule, the yearly one that runs to 9999, comes
            // as one fixed period, so the last daylight period is made to repeat on the same weekday
            // of the month (week 5 is the last); a period that ends in the next year may be cut
            // short where the data ends, so its end is taken from the period before. The rules are
            // kept for the loop below, as Mono's GetAdjustmentRules on a custom zone gives back
            // every transition at midnight.
            Dictionary<string, TimeZoneInfo.AdjustmentRule[]> ianaRules = new Dictionary<string, TimeZoneInfo.AdjustmentRule[]>();
            // Turns a fixed transition date into a yearly floating rule that keeps the
            // transition's time of day, the month and the weekday. The week is the date's week
            // within the month, except that a date in the month's last seven days becomes week 5.
            // For example, day 10 gives (10 - 1) / 7 + 1 = 2; in a 31-day month day 24 gives 24 +
            // 7 = 31, not above 31, so (24 - 1) / 7 + 1 = 4, while day 25 gives 32 > 31, so week
            // 5.
            Func<TimeZoneInfo.TransitionTime, DateTime, TimeZoneInfo.TransitionTime> yearly = (t, d) => TimeZoneInfo.TransitionTime.CreateFloatingDateRule(t.TimeOfDay, d.Month, d.Day + 7 > DateTime.DaysInMonth(d.Year, d.Month) ? 5 : (d.Day - 1) / 7 + 1, d.DayOfWeek);
            // The collection initializer appends "Kamchatka Standard Time" after the package's
            // known ids. If that id were already among them, the second pass would find the zone
            // the first pass added and skip it.
            foreach (string w in new List<string>(TZConvert.KnownWindowsTimeZoneIds) { "Kamchatka Standard Time" })
            {
                // When TryGetTimeZoneInfo fails, the id is left out entirely, so a portal entry
                // that needs it resolves to null later and is dropped.
                if (timeZoneInfos.Find(o => o.Id.Equals(w)) == null && TZConvert.TryGetTimeZoneInfo(w, out TimeZoneInfo z))
                {
                    // The daylight periods kept for this one zone. Each step either appends a
                    // period or replaces the last kept one, and earlier entries are never touched
                    // again.
                    List<TimeZoneInfo.AdjustmentRule> rules = new List<TimeZoneInfo.AdjustmentRule>();
                    foreach (var r in z.GetAdjustmentRules())
                    {
                        // Periods with no daylight shift are the standard-time stretches and are
                        // dropped. When the final rule that runs to 9999 has a zero shift, it is
                        // dropped here too, and the last daylight period keeps its fixed dates.
                        if (r.DaylightDelta == TimeSpan.Zero)
                        {
                            continue;
                        }
                        // Null while nothing has been kept, which sends the first daylight period
                        // to the append branch even if it is the open-ended one.
                        var last = rules.Count > 0 ? rules[rules.Count - 1] : null;
                        // DateTime.MaxValue.Date is the last representable day, which marks the
                        // open-ended rule. That rule is never kept itself; instead the previous
                        // kept period is stretched to its end date with repeating transitions.
                        if (last != null && r.DateEnd == DateTime.MaxValue.Date)
                        {
                            // The end transition comes from the period before the last only when
                            // at least two periods are kept and the last one starts and ends in
                            // different years. Otherwise the last period supplies both
                            // transitions.
                            var end = rules.Count > 1 && last.DateEnd.Year > last.DateStart.Year ? rules[rules.Count - 2] : last;
                            // The replacement keeps the last period's start date and daylight
                            // shift. Its start transition repeats on the weekday and week of the
                            // last period's start date. Its end transition repeats on the weekday
                            // and week of the chosen period's end date, at that period's end time
                            // of day. The open-ended rule contributes only its end date, not its
                            // own shift or transitions.
                            rules[rules.Count - 1] = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(last.DateStart, r.DateEnd, last.DaylightDelta, yearly(last.DaylightTransitionStart, last.DateStart), yearly(end.DaylightTransitionEnd, end.DateEnd));
                        }
                        else if (last != null && r.DateStart <= last.DateEnd)
                        {
                            // The test is <=, so a period that starts on the very day the previous
                            // one ends is joined. The result spans from the last period's start to
                            // this one's end, keeps the last period's shift and start transition,
                            // and takes this period's end transition.
                            rules[rules.Count - 1] = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(last.DateStart, r.DateEnd, last.DaylightDelta, last.DaylightTransitionStart, r.DaylightTransitionEnd);
                        }
                        else
                        {
                            // The first daylight period, or one with a gap before it, is kept as
                            // given.
                            rules.Add(r);
                        }
                    }
                    // Stored under the Windows id, the key the portal loop later reads through the
                    // wrapped zone's Id.
                    ianaRules[w] = rules.ToArray();
                    // The custom zone takes the Windows id so that the portal table below can find
                    // it by that id, while its offset and names come from the IANA zone. Daylight
                    // time is disabled when the IANA zone does not support it.
                    timeZoneInfos.Add(TimeZoneInfo.CreateCustomTimeZone(w, z.BaseUtcOffset, z.DisplayName, z.StandardName, z.DaylightName, ianaRules[w], !z.SupportsDaylightSavingTime));
                }
            }
            // Each portal name points at the zone with the given Windows id, or at null when no
            // such zone exists. Several names may share one zone, as the three names for "GMT
            // Standard Time" do. A repeated key here would make the initializer throw and so fail
            // the whole type.
            Dictionary<string, TimeZoneInfo> portalZones = new Dictionary<string, TimeZoneInfo>()
            {
                { "Midway Island, Samoa", timeZoneInfos.Find(o=>o.Id.Equals("UTC-11")) },
                { "Hawaii", timeZoneInfos.Find(o=>o.Id.Equals("Hawaiian Standard Time")) },
                { "Alaska", timeZoneInfos.Find(o=>o.Id.Equals("Alaskan Standard Time")) },
                { "Dawson, Yukon", timeZoneInfos.Find(o=>o.Id.Equals("Yukon Standard Time")) },
                { "Tijuana", timeZoneInfos.Find(o=>o.Id.Equals("Pacific Standard Time (Mexico)")) },
                { "Pacific Time", timeZoneInfos.Find(o=>o.Id.Equals("Pacific Standard Time")) },
                { "Mountain Time", timeZoneInfos.Find(o=>o.Id.Equals("Mountain Standard Time")) },
                { "Chihuahua, La Paz, Mazatlan", timeZoneInfos.Find(o=>o.Id.Equals("Mountain Standard Time (Mexico)")) },
                { "Arizona", timeZoneInfos.Find(o=>o.Id.Equals("US Mountain Standard Time")) },
                { "Central Time", timeZoneInfos.Find(o=>o.Id.Equals("Central Standard Time")) },
                { "Saskatchewan", timeZoneInfos.Find(o=>o.Id.Equals("Canada Central Standard Time")) },
                { "Guadalajara, Mexico City, Monterrey", timeZoneInfos.Find(o=>o.Id.Equals("Central Standard Time (Mexico)")) },
                { "Central America", timeZoneInfos.Find(o=>o.Id.Equals("Central America Standard Time")) },
                { "Eastern Time", timeZoneInfos.Find(o=>o.Id.Equals("Eastern Standard Time")) },
                { "Bogota, Lima, Quito", timeZoneInfos.Find(o=>o.Id.Equals("SA Pacific Standard Time")) },
                { "Caracas, La Paz", timeZoneInfos.Find(o=>o.Id.Equals("Venezuela Standard Time")) },
                { "Newfoundland and Labrador", timeZoneInfos.Find(o=>o.Id.Equals("Newfoundland Standard Time")) },
                { "Santiago", timeZoneInfos.Find(o=>o.Id.Equals("Pacific SA Standard Time")) },
                { "Brasilia", timeZoneInfos.Find(o=>o.Id.Equals("E. South America Standard Time")) },
                { "Buenos Aires, Georgetown", timeZoneInfos.Find(o=>o.Id.Equals("Argentina Standard Time")) },
                { "Greenland", timeZoneInfos.Find(o=>o.Id.Equals("Greenland Standard Time")) },
                { "Azores", timeZoneInfos.Find(o=>o.Id.Equals("Azores Standard Time")) },
                { "Cape Verde Islands", timeZoneInfos.Find(o=>o.Id.Equals("Cape Verde Standard Time")) },
                { "UTC", timeZoneInfos.Find(o=>o.Id.Equals("UTC")) },
                { "Edinburgh, London", timeZoneInfos.Find(o=>o.Id.Equals("GMT Standard Time")) },
                { "Dublin", timeZoneInfos.Find(o=>o.Id.Equals("GMT Standard Time")) },
                { "Lisbon", timeZoneInfos.Find(o=>o.Id.Equals("GMT Standard Time")) },
                { "Casablanca, Monrovia", timeZoneInfos.Find(o=>o.Id.Equals("Morocco Standard Time")) },
                { "Canary Islands", timeZoneInfos.Find(o=>o.Id.Equals("W. Europe Standard Time")) },
                { "Belgrade, Bratislava, Budapest, Ljubljana, Prague", timeZoneInfos.Find(o=>o.Id.Equals("Central Europe Standard Time")) },
                { "Sarajevo, Skopje, Warsaw, Zagreb", timeZoneInfos.Find(o=>o.Id.Equals("Central European Standard Time")) },
                { "Brussels, Copenhagen, Madrid, Paris", timeZoneInfos.Find(o=>o.Id.Equals("Romance Standard Time")) },
                { "Amsterdam, Berlin, Bern, Rome, Stockholm, Vienna", timeZoneInfos.Find(o=>o.Id.Equals("W. Europe Standard Time")) },
                { "West Central Africa", timeZoneInfos.Find(o=>o.Id.Equals("W. Central Africa Standard Time")) },
                { "Bucharest", timeZoneInfos.Find(o=>o.Id.Equals("GTB Standard Time")) },
                { "Cairo", timeZoneInfos.Find(o=>o.Id.Equals("Egypt Standard Time")) },
                { "Helsinki, Kiev, Riga, Sofia, Tallinn, Vilnius", timeZoneInfos.Find(o=>o.Id.Equals("FLE Standard Time")) },
                { "Athens, Istanbul, Minsk", timeZoneInfos.Find(o=>o.Id.Equals("Turkey Standard Time")) },
                { "Jerusalem", timeZoneInfos.Find(o=>o.Id.Equals("Israel Standard Time")) },
                { "Harare, Pretoria", timeZoneInfos.Find(o=>o.Id.Equals("South Africa Standard Time")) },
                { "Moscow, St. Petersburg, Volgograd", timeZoneInfos.Find(o=>o.Id.Equals("Russian Standard Time")) },
                { "Kuwait, Riyadh", timeZoneInfos.Find(o=>o.Id.Equals("Arab Standard Time")) },
                { "Nairobi", timeZoneInfos.Find(o=>o.Id.Equals("E. Africa Standard Time")) },
                { "Baghdad", timeZoneInfos.Find(o=>o.Id.Equals("Arabic Standard Time")) },
                { "Tehran", timeZoneInfos.Find(o=>o.Id.Equals("Iran Standard Time")) },
                { "Abu Dhabi, Muscat", timeZoneInfos.Find(o=>o.Id.Equals("Arabian Standard Time")) },
                { "Kabul", timeZoneInfos.Find(o=>o.Id.Equals("Afghanistan Standard Time")) },
                { "Baku, Tbilisi, Yerevan", timeZoneInfos.Find(o=>o.Id.Equals("Georgian Standard Time")) },
                { "Ekaterinburg", timeZoneInfos.Find(o=>o.Id.Equals("Ekaterinburg Standard Time")) },
                { "Islamabad, Karachi, Tashkent", timeZoneInfos.Find(o=>o.Id.Equals("Pakistan Standard Time")) },
                { "Chennai, Kolkata, Mumbai, New Delhi", timeZoneInfos.Find(o=>o.Id.Equals("India Standard Time")) },
                { "Sri Jayawardenepura", timeZoneInfos.Find(o=>o.Id.Equals("Sri Lanka Standard Time")) },
                { "Kathmandu", timeZoneInfos.Find(o=>o.Id.Equals("Nepal Standard Time")) },
                { "Astana, Dhaka", timeZoneInfos.Find(o=>o.Id.Equals("Central Asia Standard Time")) },
                { "Almaty, Novosibirsk", timeZoneInfos.Find(o=>o.Id.Equals("N. Central Asia Standard Time")) },
                { "Yangon Rangoon", timeZoneInfos.Find(o=>o.Id.Equals("Myanmar Standard Time")) },
                { "Bangkok, Hanoi, Jakarta", timeZoneInfos.Find(o=>o.Id.Equals("SE Asia Standard Time")) },
                { "Krasnoyarsk", timeZoneInfos.Find(o=>o.Id.Equals("North Asia Standard Time")) },
                { "Beijing, Chongqing, Hong Kong SAR, Urumqi", timeZoneInfos.Find(o=>o.Id.Equals("China Standard Time")) },
                { "Kuala Lumpur, Singapore", timeZoneInfos.Find(o=>o.Id.Equals("Singapore Standard Time")) },
                { "Taipei", timeZoneInfos.Find(o=>o.Id.Equals("Taipei Standard Time")) },
                { "Perth", timeZoneInfos.Find(o=>o.Id.Equals("W. Australia Standard Time")) },
                { "Irkutsk, Ulaanbaatar", timeZoneInfos.Find(o=>o.Id.Equals("North Asia East Standard Time")) },
                { "Seoul", timeZoneInfos.Find(o=>o.Id.Equals("Korea Standard Time")) },
                { "Osaka, Sapporo, Tokyo", timeZoneInfos.Find(o=>o.Id.Equals("Tokyo Standard Time")) },
                { "Darwin", timeZoneInfos.Find(o=>o.Id.Equals("AUS Central Standard Time")) },
                { "Yakutsk", timeZoneInfos.Find(o=>o.Id.Equals("Yakutsk Standard Time")) },
                { "Brisbane", timeZoneInfos.Find(o=>o.Id.Equals("E. Australia Standard Time")) },
                { "Vladivostok", timeZoneInfos.Find(o=>o.Id.Equals("Vladivostok Standard Time")) },
                { "Guam, Port Moresby", timeZoneInfos.Find(o=>o.Id.Equals("West Pacific Standard Time")) },
                { "Adelaide", timeZoneInfos.Find(o=>o.Id.Equals("Cen. Australia Standard Time")) },
                { "Canberra, Melbourne, Sydney", timeZoneInfos.Find(o=>o.Id.Equals("AUS Eastern Standard Time")) },
                { "Hobart", timeZoneInfos.Find(o=>o.Id.Equals("Tasmania Standard Time")) },
                { "Magadan, Solomon Islands, New Caledonia", timeZoneInfos.Find(o=>o.Id.Equals("Central Pacific Standard Time")) },
                { "Kamchatka, Marshall Islands", timeZoneInfos.Find(o=>o.Id.Equals("Kamchatka Standard Time")) },
                { "Fiji Islands", timeZoneInfos.Find(o=>o.Id.Equals("Fiji Standard Time")) },
                { "Auckland, Wellington", timeZoneInfos.Find(o=>o.Id.Equals("New Zealand Standard Time")) },
                { "Nuku'alofa", timeZoneInfos.Find(o=>o.Id.Equals("Tonga Standard Time")) }
            };
            // Enumeration order does not matter here, because the list is sorted after the loop.
            foreach (KeyValuePair<string, TimeZoneInfo> portalZone in portalZones)
            {
                // A portal name whose zone was not found gets no entry, so later lookups by that
                // name return null.
                if (portalZone.Value != null)
                {
                    string standardHours = "";
                    string daylightHours = "";
                    // TimeSpan.Hours is the whole-hour part and carries the span's sign, so a
                    // negative offset already prints its minus sign and only zero or positive
                    // hours get "+". The daylight label just adds one hour to the standard hour,
                    // whatever the zone's real daylight shift is.
                    if (portalZone.Value.BaseUtcOffset.Hours < 0)
                    {
                        standardHours = portalZone.Value.BaseUtcOffset.Hours.ToString();
                        daylightHours = (portalZone.Value.BaseUtcOffset.Hours + 1).ToString();
                    }
                    else
                    {
                        // For India's +5:30 this gives "+5" and "+6", so the names read
                        // "(GMT+5:30) Chennai, Kolkata, Mumbai, New Delhi" and "(GMT+6:30) ...".
                        // For UTC, "+0" with minutes padded to "00" gives "(GMT+0:00) UTC". Hours
                        // are not zero-padded, so Eastern Time at -5:00 reads "(GMT-5:00) Eastern
                        // Time".
                        standardHours = "+" + portalZone.Value.BaseUtcOffset.Hours.ToString();
                        daylightHours = "+" + (portalZone.Value.BaseUtcOffset.Hours + 1).ToString();
                    }
                    // The portal name is both the Id that all lookups match and the display name.
                    // The rules come from ianaRules when the source zone was rebuilt above;
                    // otherwise they come from the host zone's own GetAdjustmentRules. A zone
                    // shared by several portal names yields one separate copy per name.
                    customTimeZoneInfos.Add(TimeZoneInfo.CreateCustomTimeZone(portalZone.Key, portalZone.Value.BaseUtcOffset, portalZone.Key, "(GMT" + standardHours + ":" + portalZone.Value.BaseUtcOffset.Minutes.ToString().PadLeft(2, '0') + ") " + portalZone.Key, "(GMT" + daylightHours + ":" + portalZone.Value.BaseUtcOffset.Minutes.ToString().PadLeft(2, '0') + ") " + portalZone.Key, ianaRules.ContainsKey(portalZone.Value.Id) ? ianaRules[portalZone.Value.Id] : portalZone.Value.GetAdjustmentRules(), !portalZone.Value.SupportsDaylightSavingTime));
                }
            }
            // Orders the zones by their offset at the moment the constructor runs. A zone that is
            // in daylight time then sorts by its daylight offset, so the order can differ between
            // runs at different times of year. List.Sort is not stable, so zones with equal
            // offsets, such as the copies of "GMT Standard Time", have no fixed order among
            // themselves.
            customTimeZoneInfos.Sort((TimeZoneInfo x, TimeZoneInfo y) => { return x.GetUtcOffset(DateTime.Now).CompareTo(y.GetUtcOffset(DateTime.Now)); });
        }

        /// <summary>
        /// Maps a Windows display name such as "(UTC-05:00) Eastern Time (US &amp; Canada)", a
        /// Windows id such as "Eastern Standard Time", or an IANA id the package can convert, to a
        /// portal name used as an Id in customTimeZoneInfos. Anything else comes back unchanged, so
        /// the result is not always a portal name.
        /// </summary>
        public static string ReturnPortalTimezone(string tzToLookup)
        {
            // Rebuilt on every call, with keys matched exactly and case-sensitively. A null
            // argument makes ContainsKey throw ArgumentNullException, and a repeated key would
            // make the initializer throw on every call. Many keys map to a portal name for another
            // place, for example "(UTC-10:00) Aleutian Islands" to "Hawaii" and "(UTC+14:00)
            // Kiritimati Island" also to "Hawaii".
            Dictionary<string, string> portalNameLookup = new Dictionary<string, string>()
            {
                { "(UTC-12:00) International Date Line West", "Fiji Islands" },
                { "(UTC-11:00) Coordinated Universal Time-11", "Midway Island, Samoa" },
                { "(UTC-10:00) Aleutian Islands", "Hawaii" },
                { "(UTC-10:00) Hawaii", "Hawaii" },
                { "(UTC-09:30) Marquesas Islands", "Hawaii" },
                { "(UTC-09:00) Alaska", "Alaska" },
                { "(UTC-09:00) Coordinated Universal Time-09", "Alaska" },
                { "(UTC-08:00) Baja California", "Tijuana" },
                { "(UTC-08:00) Coordinated Universal Time-08", "Tijuana" },
                { "(UTC-08:00) Pacific Time (US & Canada)", "Pacific Time" },
                { "(UTC-07:00) Arizona", "Arizona" },
                { "(UTC-07:00) Chihuahua, La Paz, Mazatlan", "Chihuahua, La Paz, Mazatlan" },
                { "(UTC-07:00) Mountain Time (US & Canada)", "Mountain Time" },
                { "(UTC-07:00) Yukon", "Dawson, Yukon" },
                { "(UTC-06:00) Central America", "Central America" },
                { "(UTC-06:00) Central Time (US & Canada)", "Central Time" },
                { "(UTC-06:00) Easter Island", "Central Time" },
                { "(UTC-06:00) Guadalajara, Mexico City, Monterrey", "Guadalajara, Mexico City, Monterrey" },
                { "(UTC-06:00) Saskatchewan", "Central America" },
                { "(UTC-05:00) Bogota, Lima, Quito, Rio Branco", "Bogota, Lima, Quito" },
                { "(UTC-05:00) Chetumal", "Eastern Time" },
                { "(UTC-05:00) Eastern Time (US & Canada)", "Eastern Time" },
                { "(UTC-05:00) Haiti", "Eastern Time" },
                { "(UTC-05:00) Havana", "Eastern Time" },
                { "(UTC-05:00) Indiana (East)", "Eastern Time" },
                { "(UTC-05:00) Turks and Caicos", "Eastern Time" },
                { "(UTC-04:00) Asuncion", "Caracas, La Paz" },
                { "(UTC-04:00) Atlantic Time (Canada)", "Caracas, La Paz" },
                { "(UTC-04:00) Caracas", "Caracas, La Paz" },
                { "(UTC-04:00) Cuiaba", "Caracas, La Paz" },
                { "(UTC-04:00) Georgetown, La Paz, Manaus, San Juan", "Santiago" },
                { "(UTC-04:00) Santiago", "Santiago" },
                { "(UTC-03:30) Newfoundland", "Newfoundland and Labrador" },
                { "(UTC-03:00) Araguaina", "Brasilia" },
                { "(UTC-03:00) Brasilia", "Brasilia" },
                { "(UTC-03:00) Cayenne, Fortaleza", "Brasilia" },
                { "(UTC-03:00) City of Buenos Aires", "Buenos Aires, Georgetown" },
                { "(UTC-03:00) Greenland", "Greenland" },
                { "(UTC-03:00) Montevideo", "Greenland" },
                { "(UTC-03:00) Punta Arenas", "Greenland" },
                { "(UTC-03:00) Saint Pierre and Miquelon", "Greenland" },
                { "(UTC-03:00) Salvador", "Greenland" },
                { "(UTC-02:00) Coordinated Universal Time-02", "Greenland" },
                { "(UTC-02:00) Mid-Atlantic - Old", "Greenland" },
                { "(UTC-01:00) Azores", "Azores" },
                { "(UTC-01:00) Cabo Verde Is.", "Cape Verde Islands" },
                { "(UTC) Coordinated Universal Time", "UTC" },
                { "(UTC+00:00) Dublin, Edinburgh, Lisbon, London", "Edinburgh, London" },
                { "(UTC+00:00) Monrovia, Reykjavik", "UTC" },
                { "(UTC+00:00) Sao Tome", "Edinburgh, London" },
                { "(UTC+01:00) Casablanca", "Casablanca, Monrovia" },
                { "(UTC+01:00) Amsterdam, Berlin, Bern, Rome, Stockholm, Vienna", "Amsterdam, Berlin, Bern, Rome, Stockholm, Vienna" },
                { "(UTC+01:00) Belgrade, Bratislava, Budapest, Ljubljana, Prague", "Belgrade, Bratislava, Budapest, Ljubljana, Prague" },
                { "(UTC+01:00) Brussels, Copenhagen, Madrid, Paris", "Brussels, Copenhagen, Madrid, Paris" },
                { "(UTC+01:00) Sarajevo, Skopje, Warsaw, Zagreb", "Sarajevo, Skopje, Warsaw, Zagreb" },
                { "(UTC+01:00) West Central Africa", "West Central Africa" },
                { "(UTC+02:00) Athens, Bucharest", "Bucharest" },
                { "(UTC+02:00) Beirut", "Bucharest" },
                { "(UTC+02:00) Cairo", "Cairo" },
                { "(UTC+02:00) Chisinau", "Cairo" },
                { "(UTC+02:00) Damascus", "Cairo" },
                { "(UTC+02:00) Gaza, Hebron", "Cairo" },
                { "(UTC+02:00) Harare, Pretoria", "Harare, Pretoria" },
                { "(UTC+02:00) Helsinki, Kyiv, Riga, Sofia, Tallinn, Vilnius", "Helsinki, Kiev, Riga, Sofia, Tallinn, Vilnius" },
                { "(UTC+02:00) Jerusalem", "Jerusalem" },
                { "(UTC+02:00) Juba", "Jerusalem" },
                { "(UTC+02:00) Kaliningrad", "Jerusalem" },
                { "(UTC+02:00) Khartoum", "Jerusalem" },
                { "(UTC+02:00) Tripoli", "Jerusalem" },
                { "(UTC+02:00) Windhoek", "Jerusalem" },
                { "(UTC+03:00) Amman", "Baghdad" },
                { "(UTC+03:00) Baghdad", "Baghdad" },
                { "(UTC+03:00) Istanbul", "Athens, Istanbul, Minsk" },
                { "(UTC+03:00) Kuwait, Riyadh", "Kuwait, Riyadh" },
                { "(UTC+03:00) Minsk", "Moscow, St. Petersburg, Volgograd" },
                { "(UTC+03:00) Moscow, St. Petersburg", "Moscow, St. Petersburg, Volgograd" },
                { "(UTC+03:00) Nairobi", "Nairobi" },
                { "(UTC+03:00) Volgograd", "Moscow, St. Petersburg, Volgograd" },
                { "(UTC+03:30) Tehran", "Tehran" },
                { "(UTC+04:00) Abu Dhabi, Muscat", "Abu Dhabi, Muscat" },
                { "(UTC+04:00) Astrakhan, Ulyanovsk", "Baku, Tbilisi, Yerevan" },
                { "(UTC+04:00) Baku", "Baku, Tbilisi, Yerevan" },
                { "(UTC+04:00) Izhevsk, Samara", "Baku, Tbilisi, Yerevan" },
                { "(UTC+04:00) Port Louis", "Baku, Tbilisi, Yerevan" },
                { "(UTC+04:00) Saratov", "Baku, Tbilisi, Yerevan" },
                { "(UTC+04:00) Tbilisi", "Baku, Tbilisi, Yerevan" },
                { "(UTC+04:00) Yerevan", "Baku, Tbilisi, Yerevan" },
                { "(UTC+04:30) Kabul", "Kabul" },
                { "(UTC+05:00) Ashgabat, Tashkent", "Islamabad, Karachi, Tashkent" },
                { "(UTC+05:00) Ekaterinburg", "Ekaterinburg" },
                { "(UTC+05:00) Islamabad, Karachi", "Islamabad, Karachi, Tashkent" },
                { "(UTC+05:00) Qyzylorda", "Islamabad, Karachi, Tashkent" },
                { "(UTC+05:30) Chennai, Kolkata, Mumbai, New Delhi", "Chennai, Kolkata, Mumbai, New Delhi" },
                { "(UTC+05:30) Sri Jayawardenepura", "Sri Jayawardenepura" },
                { "(UTC+05:45) Kathmandu", "Kathmandu" },
                { "(UTC+06:00) Astana", "Astana, Dhaka" },
                { "(UTC+06:00) Dhaka", "Astana, Dhaka" },
                { "(UTC+06:00) Omsk", "Astana, Dhaka" },
                { "(UTC+06:30) Yangon (Rangoon)", "Yangon Rangoon" },
                { "(UTC+07:00) Bangkok, Hanoi, Jakarta", "Bangkok, Hanoi, Jakarta" },
                { "(UTC+07:00) Barnaul, Gorno-Altaysk", "Krasnoyarsk" },
                { "(UTC+07:00) Hovd", "Krasnoyarsk" },
                { "(UTC+07:00) Krasnoyarsk", "Krasnoyarsk" },
                { "(UTC+07:00) Novosibirsk", "Almaty, Novosibirsk" },
                { "(UTC+07:00) Tomsk", "Krasnoyarsk" },
                { "(UTC+08:00) Beijing, Chongqing, Hong Kong, Urumqi", "Beijing, Chongqing, Hong Kong SAR, Urumqi" },
                { "(UTC+08:00) Irkutsk", "Irkutsk, Ulaanbaatar" },
                { "(UTC+08:00) Kuala Lumpur, Singapore", "Kuala Lumpur, Singapore" },
                { "(UTC+08:00) Perth", "Perth" },
                { "(UTC+08:00) Taipei", "Taipei" },
                { "(UTC+08:00) Ulaanbaatar", "Perth" },
                { "(UTC+08:45) Eucla", "Osaka, Sapporo, Tokyo" },
                { "(UTC+09:00) Chita", "Yakutsk" },
                { "(UTC+09:00) Osaka, Sapporo, Tokyo", "Osaka, Sapporo, Tokyo" },
                { "(UTC+09:00) Pyongyang", "Yakutsk" },
                { "(UTC+09:00) Seoul", "Seoul" },
                { "(UTC+09:00) Yakutsk", "Yakutsk" },
                { "(UTC+09:30) Adelaide", "Adelaide" },
                { "(UTC+09:30) Darwin", "Darwin" },
                { "(UTC+10:00) Brisbane", "Brisbane" },
                { "(UTC+10:00) Canberra, Melbourne, Sydney", "Canberra, Melbourne, Sydney" },
                { "(UTC+10:00) Guam, Port Moresby", "Guam, Port Moresby" },
                { "(UTC+10:00) Hobart", "Hobart" },
                { "(UTC+10:00) Vladivostok", "Vladivostok" },
                { "(UTC+10:30) Lord Howe Island", "Vladivostok" },
                { "(UTC+11:00) Bougainville Island", "Magadan, Solomon Islands, New Caledonia" },
                { "(UTC+11:00) Chokurdakh", "Magadan, Solomon Islands, New Caledonia" },
                { "(UTC+11:00) Magadan", "Magadan, Solomon Islands, New Caledonia" },
                { "(UTC+11:00) Norfolk Island", "Magadan, Solomon Islands, New Caledonia" },
                { "(UTC+11:00) Sakhalin", "Magadan, Solomon Islands, New Caledonia" },
                { "(UTC+11:00) Solomon Is., New Caledonia", "Magadan, Solomon Islands, New Caledonia" },
                { "(UTC+12:00) Anadyr, Petropavlovsk-Kamchatsky", "Auckland, Wellington" },
                { "(UTC+12:00) Auckland, Wellington", "Auckland, Wellington" },
                { "(UTC+12:00) Coordinated Universal Time+12", "Fiji Islands" },
                { "(UTC+12:00) Fiji", "Fiji Islands" },
                { "(UTC+12:00) Petropavlovsk-Kamchatsky - Old", "Kamchatka, Marshall Islands" },
                { "(UTC+12:45) Chatham Islands", "Kamchatka, Marshall Islands" },
                { "(UTC+13:00) Coordinated Universal Time+13", "Nuku'alofa" },
                { "(UTC+13:00) Nuku'alofa", "Nuku'alofa" },
                { "(UTC+13:00) Samoa", "Midway Island, Samoa" },
                { "(UTC+14:00) Kiritimati Island", "Hawaii" },
                // time zone id
                { "Dateline Standard Time", "Fiji Islands" },
                { "UTC-11", "Midway Island, Samoa" },
                { "Aleutian Standard Time", "Hawaii" },
                { "Hawaiian Standard Time", "Hawaii" },
                { "Marquesas Standard Time", "Hawaii" },
                { "Alaskan Standard Time", "Alaska" },
                { "UTC-09", "Alaska" },
                { "Pacific Standard Time (Mexico)", "Tijuana" },
                { "UTC-08", "Tijuana" },
                { "Pacific Standard Time", "Pacific Time" },
                { "US Mountain Standard Time", "Arizona" },
                { "Mountain Standard Time (Mexico)", "Chihuahua, La Paz, Mazatlan" },
                { "Mountain Standard Time", "Mountain Time" },
                { "Yukon Standard Time", "Dawson, Yukon" },
                { "Central America Standard Time", "Central America" },
                { "Central Standard Time", "Central Time" },
                { "Easter Island Standard Time", "Central Time" },
                { "Central Standard Time (Mexico)", "Guadalajara, Mexico City, Monterrey" },
                { "Canada Central Standard Time", "Central America" },
                { "SA Pacific Standard Time", "Bogota, Lima, Quito" },
                { "Eastern Standard Time (Mexico)", "Eastern Time" },
                { "Eastern Standard Time", "Eastern Time" },
                { "Haiti Standard Time", "Eastern Time" },
                { "Cuba Standard Time", "Eastern Time" },
                { "US Eastern Standard Time", "Eastern Time" },
                { "Turks And Caicos Standard Time", "Eastern Time" },
                { "Paraguay Standard Time", "Caracas, La Paz" },
                { "Atlantic Standard Time", "Caracas, La Paz" },
                { "Venezuela Standard Time", "Caracas, La Paz" },
                { "Central Brazilian Standard Time", "Caracas, La Paz" },
                { "SA Western Standard Time", "Santiago" },
                { "Pacific SA Standard Time", "Santiago" },
                { "Newfoundland Standard Time", "Newfoundland and Labrador" },
                { "Tocantins Standard Time", "Brasilia" },
                { "E. South America Standard Time", "Brasilia" },
                { "SA Eastern Standard Time", "Brasilia" },
                { "Argentina Standard Time", "Buenos Aires, Georgetown" },
                { "Greenland Standard Time", "Greenland" },
                { "Montevideo Standard Time", "Greenland" },
                { "Magallanes Standard Time", "Greenland" },
                { "Saint Pierre Standard Time", "Greenland" },
                { "Bahia Standard Time", "Greenland" },
                { "UTC-02", "Greenland" },
                { "Mid-Atlantic Standard Time", "Greenland" },
                { "Azores Standard Time", "Azores" },
                { "Cape Verde Standard Time", "Cape Verde Islands" },
                { "UTC", "UTC" },
                { "GMT Standard Time", "Edinburgh, London" },
                { "Greenwich Standard Time", "UTC" },
                { "Sao Tome Standard Time", "Edinburgh, London" },
                { "Morocco Standard Time", "Casablanca, Monrovia" },
                { "W. Europe Standard Time", "Amsterdam, Berlin, Bern, Rome, Stockholm, Vienna" },
                { "Central Europe Standard Time", "Belgrade, Bratislava, Budapest, Ljubljana, Prague" },
                { "Romance Standard Time", "Brussels, Copenhagen, Madrid, Paris" },
                { "Central European Standard Time", "Sarajevo, Skopje, Warsaw, Zagreb" },
                { "W. Central Africa Standard Time", "West Central Africa" },
                { "GTB Standard Time", "Bucharest" },
                { "Middle East Standard Time", "Bucharest" },
                { "Egypt Standard Time", "Cairo" },
                { "E. Europe Standard Time", "Cairo" },
                { "Syria Standard Time", "Cairo" },
                { "West Bank Standard Time", "Cairo" },
                { "South Africa Standard Time", "Harare, Pretoria" },
                { "FLE Standard Time", "Helsinki, Kiev, Riga, Sofia, Tallinn, Vilnius" },
                { "Israel Standard Time", "Jerusalem" },
                { "South Sudan Standard Time", "Jerusalem" },
                { "Kaliningrad Standard Time", "Jerusalem" },
                { "Sudan Standard Time", "Jerusalem" },
                { "Libya Standard Time", "Jerusalem" },
                { "Namibia Standard Time", "Jerusalem" },
                { "Jordan Standard Time", "Baghdad" },
                { "Arabic Standard Time", "Baghdad" },
                { "Turkey Standard Time", "Athens, Istanbul, Minsk" },
                { "Arab Standard Time", "Kuwait, Riyadh" },
                { "Belarus Standard Time", "Moscow, St. Petersburg, Volgograd" },
                { "Russian Standard Time", "Moscow, St. Petersburg, Volgograd" },
                { "E. Africa Standard Time", "Nairobi" },
                { "Volgograd Standard Time", "Moscow, St. Petersburg, Volgograd" },
                { "Iran Standard Time", "Tehran" },
                { "Arabian Standard Time", "Abu Dhabi, Muscat" },
                { "Astrakhan Standard Time", "Baku, Tbilisi, Yerevan" },
                { "Azerbaijan Standard Time", "Baku, Tbilisi, Yerevan" },
                { "Russia Time Zone 3", "Baku, Tbilisi, Yerevan" },
                { "Mauritius Standard Time", "Baku, Tbilisi, Yerevan" },
                { "Saratov Standard Time", "Baku, Tbilisi, Yerevan" },
                { "Georgian Standard Time", "Baku, Tbilisi, Yerevan" },
                { "Caucasus Standard Time", "Baku, Tbilisi, Yerevan" },
                { "Afghanistan Standard Time", "Kabul" },
                { "West Asia Standard Time", "Islamabad, Karachi, Tashkent" },
                { "Ekaterinburg Standard Time", "Ekaterinburg" },
                { "Pakistan Standard Time", "Islamabad, Karachi, Tashkent" },
                { "Qyzylorda Standard Time", "Islamabad, Karachi, Tashkent" },
                { "India Standard Time", "Chennai, Kolkata, Mumbai, New Delhi" },
                { "Sri Lanka Standard Time", "Sri Jayawardenepura" },
                { "Nepal Standard Time", "Kathmandu" },
                { "Central Asia Standard Time", "Astana, Dhaka" },
                { "Bangladesh Standard Time", "Astana, Dhaka" },
                { "Omsk Standard Time", "Astana, Dhaka" },
                { "Myanmar Standard Time", "Yangon Rangoon" },
                { "SE Asia Standard Time", "Bangkok, Hanoi, Jakarta" },
                { "Altai Standard Time", "Krasnoyarsk" },
                { "W. Mongolia Standard Time", "Krasnoyarsk" },
                { "North Asia Standard Time", "Krasnoyarsk" },
                { "N. Central Asia Standard Time", "Almaty, Novosibirsk" },
                { "Tomsk Standard Time", "Krasnoyarsk" },
                { "China Standard Time", "Beijing, Chongqing, Hong Kong SAR, Urumqi" },
                { "North Asia East Standard Time", "Irkutsk, Ulaanbaatar" },
                { "Singapore Standard Time", "Kuala Lumpur, Singapore" },
                { "W. Australia Standard Time", "Perth" },
                { "Taipei Standard Time", "Taipei" },
                { "Ulaanbaatar Standard Time", "Perth" },
                { "Aus Central W. Standard Time", "Osaka, Sapporo, Tokyo" },
                { "Transbaikal Standard Time", "Yakutsk" },
                { "Tokyo Standard Time", "Osaka, Sapporo, Tokyo" },
                { "North Korea Standard Time", "Yakutsk" },
                { "Korea Standard Time", "Seoul" },
                { "Yakutsk Standard Time", "Yakutsk" },
                { "Cen. Australia Standard Time", "Adelaide" },
                { "AUS Central Standard Time", "Darwin" },
                { "E. Australia Standard Time", "Brisbane" },
                { "AUS Eastern Standard Time", "Canberra, Melbourne, Sydney" },
                { "West Pacific Standard Time", "Guam, Port Moresby" },
                { "Tasmania Standard Time", "Hobart" },
                { "Vladivostok Standard Time", "Vladivostok" },
                { "Lord Howe Standard Time", "Vladivostok" },
                { "Bougainville Standard Time", "Magadan, Solomon Islands, New Caledonia" },
                { "Russia Time Zone 10", "Magadan, Solomon Islands, New Caledonia" },
                { "Magadan Standard Time", "Magadan, Solomon Islands, New Caledonia" },
                { "Norfolk Standard Time", "Magadan, Solomon Islands, New Caledonia" },
                { "Sakhalin Standard Time", "Magadan, Solomon Islands, New Caledonia" },
                { "Central Pacific Standard Time", "Magadan, Solomon Islands, New Caledonia" },
                { "Russia Time Zone 11", "Auckland, Wellington" },
                { "New Zealand Standard Time", "Auckland, Wellington" },
                { "UTC+12", "Fiji Islands" },
                { "Fiji Standard Time", "Fiji Islands" },
                { "Kamchatka Standard Time", "Kamchatka, Marshall Islands" },
                { "Chatham Islands Standard Time", "Kamchatka, Marshall Islands" },
                { "UTC+13", "Nuku'alofa" },
                { "Tonga Standard Time", "Nuku'alofa" },
                { "Samoa Standard Time", "Midway Island, Samoa" },
                { "Line Islands Standard Time", "Hawaii" }
            };
            // Display names and Windows ids share one table, so both are tried in a single lookup
            // before any IANA conversion.
            if (portalNameLookup.ContainsKey(tzToLookup))
            {
                return portalNameLookup[tzToLookup];
            }
            // Mono on Linux gives IANA ids, such as TimeZoneInfo.Local.Id "Etc/UTC"; such an id is
            // looked up by its Windows id.
            if (TZConvert.TryIanaToWindows(tzToLookup, out string windowsId) && portalNameLookup.ContainsKey(windowsId))
            {
                return portalNameLookup[windowsId];
            }
            // Reached for an unknown name, or for an IANA id whose Windows id the table lacks.
            // Callers matching the result against customTimeZoneInfos then find nothing.
            return tzToLookup;
        }

        /// <summary>
        /// Returns the shared list itself, not a copy, in the order the constructor's sort left it.
        /// </summary>
        public static List<TimeZoneInfo> OutputTimezones()
        {
            return customTimeZoneInfos;
        }

        /// <summary>
        /// Resolves the host's local zone id to a portal name, then finds the custom zone with that
        /// Id. For example, Local.Id "Eastern Standard Time" maps to "Eastern Time" and so to that
        /// portal zone. Returns null when the id maps to nothing, or to a portal name whose source
        /// zone was not found.
        /// </summary>
        public static TimeZoneInfo GetCurrentTimezoneInfo()
        {
            return customTimeZoneInfos.Find(o => o.Id.Equals(ReturnPortalTimezone(TimeZoneInfo.Local.Id)));
        }

        /// <summary>
        /// Converts a UTC time into the portal zone whose Id equals timezoneId exactly, so the id
        /// must be a portal name such as "Eastern Time", not a Windows id. An unmatched id leaves
        /// tz null, and ConvertTimeFromUtc then throws ArgumentNullException.
        /// </summary>
        public static DateTime UtctoTZ(DateTime utcTime, string timezoneId)
        {
            var tz = customTimeZoneInfos.Find(o => o.Id.Equals(timezoneId));
            return TimeZoneInfo.ConvertTimeFromUtc(utcTime, tz);
        }

        /// <summary>
        /// Converts a wall-clock time in the named portal zone to UTC, using the same exact-Id
        /// lookup as UtctoTZ, so an unmatched id makes ConvertTimeToUtc throw
        /// ArgumentNullException. A time inside the hour skipped when daylight time starts is
        /// invalid and throws ArgumentException. An ambiguous time at the end of daylight time is
        /// taken as standard time.
        /// </summary>
        public static DateTime TZtoUtc(DateTime tzTime, string timezoneId)
        {
            var tz = customTimeZoneInfos.Find(o => o.Id.Equals(timezoneId));
            return TimeZoneInfo.ConvertTimeToUtc(tzTime, tz);
        }
    }
}
