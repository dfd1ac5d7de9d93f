/*
 * Turns a numeric cell value plus its number-format id or custom code into display text for one
 * culture. Format resolves the code, splits it into ;-separated sections and picks one by the
 * value's sign. It then sends that section to General, to FormatDate, or to FormatNumber, which
 * rewrites it as a .NET custom numeric format string. Sections and Tokens are the shared lexers.
 * Dates go through FromSerial, which uses the 1900 or 1904 epoch fixed at construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Fenvaza.Desktop;

/// <summary>
/// Minimal Excel number-format renderer. Handles the common built-in formats
/// (numbers, date/time) and the date tokens of custom ones.
/// </summary>
internal sealed class CellFormat {
    /// <summary>
    /// date1904 drives both Serial and FromSerial and must match the workbook that supplied the
    /// values; otherwise dates from March 1900 onward shift by 1462 days.
    /// </summary>
    public CellFormat(CultureInfo culture, bool date1904) {
        this.culture = culture;
        this.date1904 = date1904;
    }

    /// <summary>
    /// A custom code wins over the id. With neither a code nor a known built-in id, the value shows
    /// as General. Ids 14 and 22 render with the culture's short date pattern when the value is a
    /// valid serial, and 22 adds a 24-hour time, so a fraction of .75 appends " 18:00".
    /// </summary>
    public string Format(double value, int id, string? code) {
        string? formatCode = code ?? BuiltIn(id);
        if (formatCode is null || formatCode is ShortDate or ShortDateTime) {
            return formatCode is not null && IsDateSerial(value)
                ? FromSerial(value).ToString(culture.DateTimeFormat.ShortDatePattern, culture) + (formatCode == ShortDateTime ? " " + FromSerial(value).ToString("H:mm", culture) : "")
                : General(value);
        }

        // Sections always returns at least one entry, so sections[0] exists even for an empty
        // code.
        List<string> sections = Sections(formatCode);

        string section = sections[0];
        double v = value;
        // A negative value uses the second section with its sign dropped, because that section
        // writes its own sign, so "0.00;(0.00);\"zero\"" shows -2 as (2.00) and 0 as zero. A first
        // section with a comparison block keeps every value. With a single section the signed
        // value stays, and .NET adds the minus.
        if (value < 0 && sections.Count > 1 && !HasCondition(sections[0])) {
            section = sections[1];
            v = Math.Abs(value);
        } else if (value == 0 && sections.Count > 2) {
            section = sections[2];
        }

        // An empty section, such as the second one of "0;", falls back to General on the original
        // signed value.
        if (string.Equals(section.Trim(), "General", StringComparison.OrdinalIgnoreCase) || section.Trim().Length == 0) {
            return General(value);
        }

        // General beside literal text (General" kg"): the number as General shows it, the text as written.
        // Only a section that names it is split here: every numeric cell comes through this method.
        if (section.IndexOf("General", StringComparison.OrdinalIgnoreCase) >= 0) {
            List<(bool Literal, string Text)> tokens = Tokens(section);
            if (tokens.Any(t => !t.Literal && t.Text == "General")) {
                // Only an unquoted General token is replaced; a quoted "General" is literal text
                // and goes on to the paths below. For example, "approx. "General with -3 in a
                // one-section code gives "approx. -3".
                return string.Concat(tokens.Select(t => !t.Literal && t.Text == "General" ? General(v) : t.Text)).Trim();
            }
        }

        // A date section shows only serials in range, so a negative value under a date format
        // prints as a plain number.
        return IsDate(section)
            ? IsDateSerial(v) ? FormatDate(v, section) : General(value)
            : FormatNumber(v, section);
    }

    /// <summary>
    /// G15 keeps 15 significant digits, so 0.1 + 0.2 shows as 0.3 rather than 0.30000000000000004.
    /// </summary>
    public string General(double value) => value.ToString("G15", culture);

    /// <summary>Days since the workbook epoch (1900 via Lotus, or 1904) for a moment.</summary>
    public double Serial(DateTime date) {
        DateTime epoch = date1904 ? new DateTime(1904, 1, 1) : new DateTime(1899, 12, 30);
        double days = (date - epoch).TotalDays;
        return !date1904 && days < 61 ? days - 1 : days;
    }

    /// <summary>
    /// These sentinels stand for built-ins 14 and 22; Format renders them from culture patterns
    /// instead of parsing them as format text.
    /// </summary>
    private const string ShortDate = "\u0001short";
    private const string ShortDateTime = "\u0001shortTime";

    private const double MaxSerial = 2958465.99999; // 9999-12-31

    private readonly CultureInfo culture;
    private readonly bool date1904;

    /// <summary>
    /// Values outside this range are not treated as dates, and callers fall back to General for
    /// them.
    /// </summary>
    private bool IsDateSerial(double value)
        => value >= 0 && value <= MaxSerial;

    /// <summary>
    /// The date/time named by a workbook serial. Wall-clock by construction: the
    /// serial carries no offset, so no DateTimeOffset and no process-zone input.
    /// </summary>
    private DateTime FromSerial(double serial, int secondDecimals = 0) {
        DateTime epoch = date1904
            ? new DateTime(1904, 1, 1)
            : (serial < 61 ? new DateTime(1899, 12, 31) : new DateTime(1899, 12, 30));
        if (!date1904 && serial is >= 60.0 and < 61.0) {
            serial -= 1;
        }

        // Rounded to the format's second resolution, at most milliseconds.
        double precision = Math.Pow(10, Math.Min(3, secondDecimals));
        // Rounding the total seconds first means a serial such as 0.49999999 shows 12:00:00, not
        // 11:59:59. Resolution stops at milliseconds, since decimals above 3 count as 3.
        double seconds = Math.Round(serial * 86400 * precision) / precision;

        return epoch.AddTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond));
    }

    /// <summary>
    /// Ids not listed give null, which Format shows as General when no custom code is given.
    /// </summary>
    private static string? BuiltIn(int id) => id switch {
        1 => "0",
        2 => "0.00",
        3 => "#,##0",
        4 => "#,##0.00",
        9 => "0%",
        10 => "0.00%",
        11 => "0.00E+00",
        14 => ShortDate,
        15 => "d-mmm-yy",
        16 => "d-mmm",
        17 => "mmm-yy",
        18 => "h:mm AM/PM",
        19 => "h:mm:ss AM/PM",
        20 => "h:mm",
        21 => "h:mm:ss",
        22 => ShortDateTime,
        37 or 38 => "#,##0 ;-#,##0",
        39 or 40 => "#,##0.00;-#,##0.00",
        45 => "mm:ss",
        46 => "[h]:mm:ss",
        47 => "mm:ss.0",
        48 => "##0.0E+0",
        _ => null
    };

    /// <summary>Splits a custom format into its ;-separated sections.</summary>
    private static List<string> Sections(string format) {
        List<string> sections = [];
        StringBuilder current = new();
        for (int i = 0; i < format.Length; i++) {
            char c = format[i];
            // Quoted text, escapes and bracket blocks are copied whole so a ; inside them does not
            // split; an unclosed quote or bracket runs to the end.
            if (c == '"') {
                int end = format.IndexOf('"', i + 1);
                end = end < 0 ? format.Length - 1 : end;
                current.Append(format, i, end - i + 1);
                i = end;
            } else if (c == '\\' && i + 1 < format.Length) {
                current.Append(format, i, 2);
                i++;
            } else if (c == '[') {
                int end = format.IndexOf(']', i + 1);
                end = end < 0 ? format.Length - 1 : end;
                current.Append(format, i, end - i + 1);
                i = end;
            } else if (c == ';') {
                sections.Add(current.ToString());
                current.Clear();
            } else {
                current.Append(c);
            }
        }

        // A trailing ; leaves a final empty section, which Format renders as General.
        sections.Add(current.ToString());
        return sections;
    }

    /// <summary>
    /// A conditional first section stops Format from moving negatives to the second section.
    /// </summary>
    private static bool HasCondition(string section) => section.Contains("[<") || section.Contains("[>") || section.Contains("[=");

    /// <summary>Splits a format section into its format tokens; quoted literals and escapes become literal tokens.</summary>
    private static List<(bool Literal, string Text)> Tokens(string section) {
        // Non-literal tokens are never empty, which IsDate and FormatDate rely on when reading
        // Text[0].
        List<(bool Literal, string Text)> tokens = [];
        for (int i = 0; i < section.Length; i++) {
            char c = section[i];
            switch (c) {
                case '"': {
                    int end = section.IndexOf('"', i + 1);
                    end = end < 0 ? section.Length : end;
                    tokens.Add((true, section.Substring(i + 1, end - i - 1)));
                    i = end;
                    break;
                }

                case '\\' when i + 1 < section.Length:
                    tokens.Add((true, section[i + 1].ToString()));
                    i += 1;
                    break;

                // General matches in any case and is stored in one spelling, which Format compares
                // against.
                case 'G' or 'g' when string.Compare(section, i, "General", 0, 7, StringComparison.OrdinalIgnoreCase) == 0:
                    tokens.Add((false, "General"));
                    i += 6;
                    break;

                // Fill (*) and padding (_) consume their argument character and emit nothing.
                case '*' or '_' when i + 1 < section.Length:
                    i += 1; // width specifier, skipped
                    break;

                case '[':
                    int close = section.IndexOf(']', i + 1);
                    close = close < 0 ? section.Length : close;
                    string inner = section.Substring(i + 1, close - i - 1);
                    // A currency block such as [$€] adds its symbol as a literal. [$-F800] and
                    // [$-F400] have an empty symbol and add nothing. Elapsed blocks such as [MM]
                    // are kept lower-cased, and every other block is dropped.
                    if (inner.StartsWith("$", StringComparison.Ordinal)) {
                        int dash = inner.IndexOf('-');
                        string symbol = dash < 0 ? inner.Substring(1) : inner.Substring(1, dash - 1);
                        if (symbol.Length > 0) {
                            tokens.Add((true, symbol));
                        }
                    } else if (inner.Length > 0 && inner.All(ch => "hHmMsS".IndexOf(ch) >= 0)) {
                        tokens.Add((false, "[" + inner.ToLowerInvariant() + "]"));
                    }

                    i = close;
                    break;

                default:
                    tokens.Add((false, c.ToString()));
                    break;
            }
        }

        return tokens;
    }

    private static bool IsDate(string section) {
        if (section.Contains("[$-F800]") || section.Contains("[$-F400]")) {
            return true;
        }

        // Only unquoted d, m, y, h or s letters or elapsed blocks count, so 0 "days" stays
        // numeric.
        return Tokens(section).Any(t => !t.Literal && (t.Text.StartsWith("[", StringComparison.Ordinal) || "dDmMyYhHsS".IndexOf(t.Text[0]) >= 0));
    }

    private string FormatDate(double serial, string section) {
        if (section.Contains("[$-F800]")) {
            return FromSerial(serial).ToString(culture.DateTimeFormat.LongDatePattern, culture);
        }

        if (section.Contains("[$-F400]")) {
            return FromSerial(serial).ToString(culture.DateTimeFormat.LongTimePattern, culture);
        }

        // Works in three passes: merge tokens into runs, find the seconds decimals, then render
        // each token from the DateTime FromSerial builds.
        List<(bool Literal, string Text)> parts = Tokens(section);

        // a run of one repeated date letter becomes one lower-case token
        List<(bool Literal, string Text)> merged = [];
        for (int i = 0; i < parts.Count; i++) {
            (bool literal, string text) = parts[i];
            if (!literal && text.Length == 1 && (text[0] is 'A' or 'a')) {
                // Literals join as NUL characters, so quoted text cannot complete a marker; the
                // tokens a, M, /, P, M become AM/PM and four are skipped.
                string window = string.Concat(parts.Skip(i).Take(5).Select(t => t.Literal ? "\0" : t.Text));
                if (window.StartsWith("AM/PM", StringComparison.OrdinalIgnoreCase)) {
                    merged.Add((false, "AM/PM"));
                    i += 4;
                    continue;
                }

                if (window.Length >= 3 && window.Substring(0, 3).Equals("A/P", StringComparison.OrdinalIgnoreCase)) {
                    merged.Add((false, "A/P"));
                    i += 2;
                    continue;
                }
            }

            bool repeat = !literal && text.Length == 1 && "dDmMyYhHsS".IndexOf(text[0]) >= 0;
            int last = merged.Count - 1;
            // Single date letters are lower-cased and joined to a same-letter run, so
            // y,y,y,y,-,M,M becomes yyyy, -, mm and the switch below sees only lower case.
            if (repeat && last >= 0 && !merged[last].Literal && merged[last].Text.Length > 0
                && char.ToLowerInvariant(merged[last].Text[0]) == char.ToLowerInvariant(text[0])
                && !merged[last].Text.StartsWith("[", StringComparison.Ordinal)) {
                merged[last] = (false, merged[last].Text + text.ToLowerInvariant());
            } else {
                merged.Add((literal, repeat ? text.ToLowerInvariant() : text));
            }
        }

        parts = merged;
        bool twelve = parts.Any(p => !p.Literal && p.Text is "AM/PM" or "A/P");
        int decimals = 0;
        // The 0 tokens after s and a period set the decimals, so mm:ss.00 gives 2; if several runs
        // qualify, the last one wins.
        for (int i = 0; i + 1 < parts.Count; i++) {
            if (!parts[i].Literal && parts[i].Text.StartsWith("s", StringComparison.Ordinal)
                && parts[i + 1].Text == ".") {
                decimals = parts.Skip(i + 2).TakeWhile(p => !p.Literal && p.Text == "0").Count();
            }
        }

        DateTime date = FromSerial(serial, decimals);
        // Total seconds at the same resolution feed the elapsed tokens: serial 1.5 gives 129600,
        // so [h] shows 36 and [mm] shows 2160.
        double elapsed = Math.Round(serial * 86400 *
            Math.Pow(10, Math.Min(3, decimals))) / Math.Pow(10, Math.Min(3, decimals));
        StringBuilder sb = new();
        for (int i = 0; i < parts.Count; i++) {
            (bool literal, string text) = parts[i];
            if (literal) {
                sb.Append(text);
                continue;
            }

            char letter = text[0];
            switch (letter) {
                case 'y':
                    // yyy or longer prints four digits; y and yy print the last two.
                    sb.Append(text.Length > 2 ? date.Year.ToString("0000", culture) : (date.Year % 100).ToString("00", culture));
                    break;
                case 'd':
                    sb.Append(text.Length switch {
                        1 => date.Day.ToString(culture),
                        2 => date.Day.ToString("00", culture),
                        3 => culture.DateTimeFormat.GetAbbreviatedDayName(date.DayOfWeek),
                        _ => culture.DateTimeFormat.GetDayName(date.DayOfWeek)
                    });
                    break;
                case 'h':
                    // On a 12-hour clock, hour 0 shows 12 and hour 13 shows 1.
                    int hour = twelve ? (date.Hour % 12 == 0 ? 12 : date.Hour % 12) : date.Hour;
                    sb.Append(text.Length == 1 ? hour.ToString(culture) : hour.ToString("00", culture));
                    break;
                case 'm' when IsMinute(parts, i):
                    sb.Append(text.Length == 1 ? date.Minute.ToString(culture) : date.Minute.ToString("00", culture));
                    break;
                case 'm':
                    // Five or more m letters give the first letter of the month name.
                    sb.Append(text.Length switch {
                        1 => date.Month.ToString(culture),
                        2 => date.Month.ToString("00", culture),
                        3 => culture.DateTimeFormat.GetAbbreviatedMonthName(date.Month),
                        4 => culture.DateTimeFormat.GetMonthName(date.Month),
                        _ => culture.DateTimeFormat.GetMonthName(date.Month).Substring(0, 1)
                    });
                    break;
                case 's':
                    sb.Append(text.Length == 1 ? date.Second.ToString(culture) : date.Second.ToString("00", culture));
                    break;
                case '[':
                    double count = text[1] switch {
                        'h' => Math.Floor(elapsed / 3600),
                        'm' => Math.Floor(elapsed / 60),
                        _ => Math.Floor(elapsed)
                    };
                    // Elapsed tokens print whole units, padded to the number of letters inside the
                    // brackets.
                    sb.Append(count.ToString(new string('0', text.Length - 2), culture));
                    break;
                case '.' when decimals > 0 && i > 0 && parts[i - 1].Text.StartsWith("s", StringComparison.Ordinal):
                    {
                        // Fractional digits come from the ticks inside the second, and i skips the
                        // 0 tokens; 0.25 s with two decimals prints the culture separator and 25.
                        double fraction = Math.Round((date.Ticks % TimeSpan.TicksPerSecond) / 1e7 * Math.Pow(10, decimals));
                        string digits = fraction.ToString(new string('0', decimals), CultureInfo.InvariantCulture);
                        sb.Append(culture.NumberFormat.NumberDecimalSeparator).Append(digits);
                        i += decimals;
                        break;
                    }
                default:
                    // Empty culture designators fall back to AM/PM. Other tokens such as : or /
                    // are written as they stand, not through culture separators.
                    sb.Append(text == "AM/PM"
                        ? (date.Hour < 12 ? Designator(culture.DateTimeFormat.AMDesignator, "AM") : Designator(culture.DateTimeFormat.PMDesignator, "PM"))
                        : (text == "A/P"
                            ? (date.Hour < 12 ? "A" : "P")
                            : text));
                    break;
            }
        }

        return sb.ToString();
    }

    private static string Designator(string value, string fallback) => string.IsNullOrEmpty(value) ? fallback : value;

    /// <summary>
    /// The nearest earlier date token decides first: an hour makes this minutes, and any other
    /// token ends that search. Then the nearest later token counts as minutes only if it is
    /// seconds. So h:mm and mm:ss read minutes, while yyyy-mm-dd reads a month.
    /// </summary>
    private static bool IsMinute(List<(bool Literal, string Text)> parts, int index) {
        for (int i = index - 1; i >= 0; i--) {
            if (!parts[i].Literal && IsDatePart(parts[i].Text)) {
                if (parts[i].Text[0] is 'h' || parts[i].Text.StartsWith("[h", StringComparison.Ordinal)) {
                    return true;
                }

                break;
            }
        }

        for (int i = index + 1; i < parts.Count; i++) {
            if (!parts[i].Literal && IsDatePart(parts[i].Text)) {
                return parts[i].Text[0] is 's' || parts[i].Text.StartsWith("[s", StringComparison.Ordinal);
            }
        }

        return false;
    }

    /// <summary>
    /// Expects the lower-cased tokens that FormatDate produces.
    /// </summary>
    private static bool IsDatePart(string text) => text.Length > 0 && "ydhms[".IndexOf(text[0]) >= 0;

    /// <summary>Renders a numeric value through its number-format section.</summary>
    private string FormatNumber(double value, string section) {
        // Literals are re-quoted without inner quotes, ? becomes #, @ inserts the General text and
        // other characters become literals; double.ToString then rounds, groups and scales
        // percentages. Built-in 37 gives -1234 the section -#,##0 and the value 1234, so en-US
        // shows -1,234.
        StringBuilder output = new();
        foreach ((bool literal, string text) in Tokens(section)) {
            if (literal) {
                output.Append('"').Append(text.Replace("\"", "")).Append('"');
                continue;
            }

            switch (text) {
                case "#" or "0" or "?":
                    output.Append(text == "?" ? "#" : text);
                    break;
                case "%" or "+" or "," or "-" or "." or "E" or "e":
                    output.Append(text);
                    break;
                case "@":
                    output.Append('"').Append(General(value)).Append('"');
                    break;
                case "'" or ";":
                    output.Append('\\').Append(text);
                    break;
                default:
                    output.Append('"').Append(text).Append('"');
                    break;
            }
        }

        string pattern = output.ToString();
        // A section with no tokens, such as [Red] alone, gives an empty pattern and falls back to
        // General.
        return pattern.Length == 0 ? General(value) : value.ToString(pattern, culture).Trim();
    }
}
