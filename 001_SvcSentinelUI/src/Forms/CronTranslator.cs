/*
 * Validates a cron expression field by field and builds an English sentence from it. Translate
 * splits the text and maps its fields, by the chosen format, onto seven Field descriptors. It runs
 * Parse on each field, so a bad item throws FormatException before any text is produced. It then
 * writes either clock times or separate second, minute and hour phrases through Describe and
 * DescribeHours, and appends day, weekday, month and year phrases. Name and Value turn single
 * items into numbers or names, and JoinAnd joins lists as "a, b and c".
 */
using System.Globalization;

namespace SvcSentinel_UI.Forms
{
    /// <summary>
    /// The fields a cron expression has: 5 (minute hour day month weekday), 6 (seconds first) or
    /// 7 (seconds first, year last).
    /// </summary>
    internal enum CronExpressionFormat
    {
        Standard,
        IncludeSeconds,
        IncludeSecondsAndYear,
    }

    /// <summary>
    /// Turns a cron expression into readable text, e.g. "30 7 * * 1-5" into
    /// "At 07:30, Monday through Friday". Throws FormatException for an expression it can't read.
    /// </summary>
    internal class CronTranslator
    {
        /// <summary>
        /// The invariant month list has a thirteenth, empty entry, which Abbreviations drops. Name
        /// indexes the list as value - 1, so month 1 is January.
        /// </summary>
        private static readonly string[] MonthNames = CultureInfo.InvariantCulture.DateTimeFormat.MonthNames;
        private static readonly string[] DayNames = CultureInfo.InvariantCulture.DateTimeFormat.DayNames;

        /// <summary>
        /// One field's kind: its unit, its range, the words before one value, a list and a range,
        /// and the names its values may use.
        /// </summary>
        private sealed record Field(string Unit, int Min, int Max, string Single, string Plural, string Range,
            string[]? Names = null, bool AllowQuestion = false);

        private static readonly Field Second = new Field("second", 0, 59, "at second ", "at seconds ", "seconds ");
        private static readonly Field Minute = new Field("minute", 0, 59, "at minute ", "at minutes ", "minutes ");
        /// <summary>
        /// Hours leave the three prefixes empty because they are written as clock times or by
        /// DescribeHours, never by Describe.
        /// </summary>
        private static readonly Field Hour = new Field("hour", 0, 23, "", "", "");
        private static readonly Field DayOfMonth = new Field("day", 1, 31, "on day ", "on days ", "on days ", null, true);
        private static readonly Field Month = new Field("month", 1, 12, "in ", "in ", "", Abbreviations(MonthNames));
        /// <summary>
        /// The weekday range allows 0 through 7, and Name folds 7 into Sunday with value % 7. Name
        /// lookups add Min to the index, so SUN is 0 and MON is 1; for months, with Min 1, JAN is
        /// 1.
        /// </summary>
        private static readonly Field DayOfWeek = new Field("day of the week", 0, 7, "on ", "on ", "", Abbreviations(DayNames), true);
        private static readonly Field Year = new Field("year", 1970, 2099, "in ", "in ", "in ");

        public string Translate(string expression, CronExpressionFormat format)
        {
            string[] parts = (expression ?? string.Empty).Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            int expected = format switch
            {
                CronExpressionFormat.Standard => 5,
                CronExpressionFormat.IncludeSeconds => 6,
                _ => 7,
            };
            if (parts.Length != expected)
                throw new FormatException($"A {format} cron expression has {expected} fields, not {parts.Length}.");

            // Formats with seconds shift every other field right by one. A five-field expression
            // gets seconds "0", and only a seven-field one takes a year from its last slot;
            // otherwise years are "*".
            int offset = format == CronExpressionFormat.Standard ? 0 : 1;
            string seconds = offset == 1 ? parts[0] : "0";
            string minutes = parts[offset], hours = parts[offset + 1], days = parts[offset + 2];
            string months = parts[offset + 3], weekdays = parts[offset + 4];
            string years = expected == 7 ? parts[6] : "*";

            // All seven fields are parsed even where the values go unused, because Parse is also
            // the validator.
            List<int[]> secondValues = Parse(seconds, Second), minuteValues = Parse(minutes, Minute), hourValues = Parse(hours, Hour);
            Parse(days, DayOfMonth);
            Parse(months, Month);
            Parse(weekdays, DayOfWeek);
            Parse(years, Year);

            List<string> phrases = new List<string>();
            bool everyDay = IsAny(days) && IsAny(weekdays) && IsAny(months) && IsAny(years);

            // Fixed times of day ("0 30 7,19 * * *") read as clock times.
            if (IsSingle(secondValues) && IsSingle(minuteValues) && hourValues.Count > 0 && hourValues.All(v => v.Length == 1))
            {
                // Reached only when seconds and minutes are single values and each hour item is
                // one value. "15 8,20 * * *" gives seconds [[0]], minutes [[15]] and hours
                // [[8],[20]], and reads "Every day at 08:15 and 20:15". "15 8-20 * * *" yields
                // [[8,20]] and falls to the phrase branch.
                int s = secondValues[0][0], m = minuteValues[0][0];
                string times = JoinAnd(hourValues.Select(h => s == 0 ? $"{h[0]:00}:{m:00}" : $"{h[0]:00}:{m:00}:{s:00}"));
                phrases.Add((everyDay ? "every day at " : "at ") + times);
            }
            else
            {
                if (seconds != "0") phrases.Add(IsAny(seconds) ? "every second" : Describe(seconds, Second));
                if (!IsAny(minutes)) phrases.Add(Describe(minutes, Minute));
                else if (!IsAny(seconds)) phrases.Add("every minute");
                // "every minute" above is added only when seconds are not "*" or "?", since "every
                // second" already covers it.
                if (!IsAny(hours)) phrases.Add(DescribeHours(hours));
                else if (!IsAny(minutes) && !minutes.Contains('/')) phrases.Add("every hour");
            }

            if (!IsAny(days)) phrases.Add(Describe(days, DayOfMonth) + " of the month");
            if (!IsAny(weekdays)) phrases.Add(Describe(weekdays, DayOfWeek));
            if (!IsAny(months)) phrases.Add(Describe(months, Month));
            if (!IsAny(years)) phrases.Add(Describe(years, Year));

            string text = string.Join(", ", phrases);
            // Both branches above add at least one phrase, so text[0] exists.
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Keeps non-empty names and upper-cases their first three letters, so "January" becomes
        /// "JAN". Value upper-cases its input too, which makes names case-insensitive.
        /// </summary>
        private static string[] Abbreviations(string[] names) =>
            names.Where(n => n.Length > 0).Select(n => n.Substring(0, 3).ToUpperInvariant()).ToArray();

        private static bool IsAny(string field) => field == "*" || field == "?";

        private static bool IsSingle(List<int[]> values) => values.Count == 1 && values[0].Length == 1;

        /// <summary>
        /// Checks every item of a field and returns its plain values: one number for "5", the
        /// range for "1-5", and nothing for a step or "*". Throws FormatException.
        /// </summary>
        private static List<int[]> Parse(string field, Field kind)
        {
            List<int[]> result = new List<int[]>();
            // A lone "?" is accepted only for day of month and weekday, and it yields no values.
            // In any other field it fails in Value as an unknown word.
            if (field == "?" && kind.AllowQuestion) return result;
            foreach (string item in field.Split(','))
            {
                string[] step = item.Split('/');
                if (step.Length > 2 || (step.Length == 2 && (!int.TryParse(step[1], NumberStyles.None, CultureInfo.InvariantCulture, out int by) || by < 1)))
                    throw new FormatException($"'{item}' is not a valid {kind.Unit} step.");
                if (step[0] == "*")
                {
                    if (step.Length == 1 && field != "*") throw new FormatException($"'*' can't be part of a list in '{field}'.");
                    continue;
                }
                string[] range = step[0].Split('-');
                if (range.Length > 2) throw new FormatException($"'{item}' is not a valid {kind.Unit} range.");
                int from = Value(range[0], kind);
                int to = range.Length == 2 ? Value(range[1], kind) : from;
                if (to < from) throw new FormatException($"'{item}' runs backwards.");
                // Stepped items are validated but not returned, so "10-20/5" adds nothing. The
                // result holds only plain values and ranges.
                if (step.Length == 1) result.Add(range.Length == 2 ? new[] { from, to } : new[] { from });
            }
            return result;
        }

        private static int Value(string text, Field kind)
        {
            // Names are tried first, then digits, and the result is range-checked either way.
            // "mon" gives 1, while "8" as a weekday throws "day of the week 8 is outside 0-7.".
            int index = kind.Names is null ? -1 : Array.IndexOf(kind.Names, text.ToUpperInvariant());
            int value = index >= 0 ? index + kind.Min : -1;
            if (index < 0 && !int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value))
                throw new FormatException($"'{text}' is not a valid {kind.Unit}.");
            if (value < kind.Min || value > kind.Max)
                throw new FormatException($"{kind.Unit} {value} is outside {kind.Min}-{kind.Max}.");
            return value;
        }

        /// <summary>The readable name of one value: "07:00", "Monday", "March", "15".</summary>
        private static string Name(string text, Field kind)
        {
            int value = Value(text, kind);
            if (kind == Hour) return $"{value:00}:00";
            if (kind == Month) return MonthNames[value - 1];
            if (kind == DayOfWeek) return DayNames[value % 7];
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>A field that is not "*", e.g. "every 15 minutes", "at minutes 0 and 30", "Monday through Friday".</summary>
        private static string Describe(string field, Field kind)
        {
            string[] items = field.Split(',');
            // A plain list takes the field's Single or Plural prefix: minutes "0,30" read "at
            // minutes 0 and 30". Any range or step switches every item to a per-item phrase
            // without that prefix.
            if (items.All(i => !i.Contains('/') && !i.Contains('-')))
                return (items.Length == 1 ? kind.Single : kind.Plural) + JoinAnd(items.Select(i => Name(i, kind)));
            return JoinAnd(items.Select(item =>
            {
                string[] step = item.Split('/');
                string[] range = step[0].Split('-');
                // A range uses the Range prefix, e.g. weekdays "1-5" read "Monday through Friday".
                // A star start adds nothing, and "10/5" gives "every 5 minutes, starting at minute
                // 10".
                string span = range.Length == 2
                    ? kind.Range + Name(range[0], kind) + " through " + Name(range[1], kind)
                    : step[0] == "*" ? "" : "starting at " + kind.Unit + " " + Name(range[0], kind);
                if (step.Length == 1) return span;
                string every = step[1] == "1" ? "every " + kind.Unit : $"every {step[1]} {kind.Unit}s";
                return span.Length == 0 ? every : every + ", " + span;
            }));
        }

        /// <summary>Hours other than "*": "between 09:00 and 17:59", or a step.</summary>
        private static string DescribeHours(string field)
        {
            return JoinAnd(field.Split(',').Select(item =>
            {
                string[] step = item.Split('/');
                string[] range = step[0].Split('-');
                int from = range[0] == "*" ? 0 : Value(range[0], Hour);
                int to = range.Length == 2 ? Value(range[1], Hour) : step[0] == "*" ? 23 : from;
                string span = $"between {from:00}:00 and {to:00}:59";
                if (step.Length == 1) return span;
                string every = step[1] == "1" ? "every hour" : $"every {step[1]} hours";
                return step[0] == "*" ? every : every + ", " + (range.Length == 2 ? span : $"starting at {from:00}:00");
            }));
        }

        private static string JoinAnd(IEnumerable<string> items)
        {
            List<string> list = items.ToList();
            // Zero items give "", one item gives itself, and three give "a, b and c".
            return list.Count <= 1
                ? string.Concat(list)
                : string.Join(", ", list.Take(list.Count - 1)) + " and " + list[list.Count - 1];
        }
    }
}
