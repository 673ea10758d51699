/*
 * Reads and writes the JSON of state.json, staged.json, the feed, package.json and the layer's
 * manifest, and writes the one-line events that the app reads on stdout. Objects come back as
 * JsonObject, arrays as List<object>, every number as double; malformed text is a FormatException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Octopus.Setup;

/// <summary>
/// Parses by recursive descent: each reader takes the text and a shared index by ref, skips leading
/// whitespace where it needs to, and leaves the index just past what it consumed, so ParseObject
/// only has to check that nothing but whitespace remains. Value looks at the first character and
/// hands off to the object, array, string, literal or number reader, and every parse error is built
/// by Bad. Writing walks the same way in reverse, from a JsonObject through its Items and any
/// nested objects and lists, with Quote escaping each string. Lines builds event objects and prints
/// each through Write as one flushed line, only while its Enabled flag is set.
/// </summary>
internal static class Json
{
    public static JsonObject ParseObject(string text)
    {
        var at = 0;
        var value = Value(text, ref at);
        // Trailing whitespace is allowed, but anything else after the value fails, so "{} x" stops
        // at offset 3 with "text after the end".
        Space(text, ref at);
        if (at < text.Length) throw Bad(text, at, "text after the end");
        // A valid top-level value that is not an object, such as [1], parses fully and is then
        // refused here.
        return value as JsonObject ?? throw new FormatException("not a JSON object");
    }

    /// <summary>
    /// When the index is at or past the end, the message is always the end-of-text one and the
    /// description is dropped, which is why some callers pass an empty one.
    /// </summary>
    private static FormatException Bad(string text, int at, string what) =>
        new(at < text.Length ? what + " at offset " + at : "unexpected end of the text");

    private static void Space(string text, ref int at)
    {
        while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
    }

    private static void Expect(string text, ref int at, char c)
    {
        Space(text, ref at);
        if (at >= text.Length || text[at] != c) throw Bad(text, at, "'" + c + "' expected");
        at++;
    }

    private static object? Value(string text, ref int at)
    {
        Space(text, ref at);
        if (at >= text.Length) throw Bad(text, at, "");
        switch (text[at])
        {
            case '{':
                var o = new JsonObject();
                at++;
                Space(text, ref at);
                // An empty object returns here; otherwise a key must follow each comma, so
                // {"a":1,} fails with "a key expected".
                if (at < text.Length && text[at] == '}') { at++; return o; }
                while (true)
                {
                    Space(text, ref at);
                    if (at >= text.Length || text[at] != '"') throw Bad(text, at, "a key expected");
                    var key = String(text, ref at);
                    Expect(text, ref at, ':');
                    // Value skips its own leading whitespace, so a space after the colon needs no
                    // handling here.
                    o[key] = Value(text, ref at);
                    Space(text, ref at);
                    if (at < text.Length && text[at] == ',') { at++; continue; }
                    Expect(text, ref at, '}');
                    return o;
                }
            case '[':
                var list = new List<object?>();
                at++;
                Space(text, ref at);
                // A trailing comma as in [1,] reaches Value at ']' and fails there as "a value
                // expected".
                if (at < text.Length && text[at] == ']') { at++; return list; }
                while (true)
                {
                    list.Add(Value(text, ref at));
                    Space(text, ref at);
                    if (at < text.Length && text[at] == ',') { at++; continue; }
                    Expect(text, ref at, ']');
                    return list;
                }
            case '"': return String(text, ref at);
            case 't': return Word(text, ref at, "true", true);
            case 'f': return Word(text, ref at, "false", false);
            case 'n': return Word(text, ref at, "null", null);
            default:
                // Any run of sign, digit, point and exponent characters goes to double.TryParse;
                // an empty run, as for a stray '}' or an unknown letter, fails it and reports at
                // that offset.
                var start = at;
                while (at < text.Length && "+-0123456789.eE".IndexOf(text[at]) >= 0) at++;
                if (!double.TryParse(text.Substring(start, at - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    throw Bad(text, start, "a value expected");
                return d;
        }
    }

    private static object? Word(string text, ref int at, string word, object? value)
    {
        // The whole word must match ordinally at the index, so "True" or a cut-short "tru" is
        // refused.
        if (string.CompareOrdinal(text, at, word, 0, word.Length) != 0) throw Bad(text, at, "a value expected");
        at += word.Length;
        return value;
    }

    private static string String(string text, ref int at)
    {
        var s = new StringBuilder();
        at++; // the opening quote
        while (true)
        {
            if (at >= text.Length) throw Bad(text, at, "");
            var c = text[at++];
            if (c == '"') return s.ToString();
            if (c != '\\') { s.Append(c); continue; }
            if (at >= text.Length) throw Bad(text, at, "");
            var e = text[at++];
            switch (e)
            {
                case 'n': s.Append('\n'); break;
                case 't': s.Append('\t'); break;
                case 'r': s.Append('\r'); break;
                case 'b': s.Append('\b'); break;
                case 'f': s.Append('\f'); break;
                case 'u':
                    // The four hex digits become one UTF-16 unit; a character outside the BMP
                    // arrives as two such escapes, appended one after the other.
                    if (at + 4 > text.Length || !int.TryParse(text.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var u))
                        throw Bad(text, at, "a \\u escape expected");
                    s.Append((char)u);
                    at += 4;
                    break;
                case '"': case '\\': case '/': s.Append(e); break;
                // at - 1 points back at the escape letter itself, not past it.
                default: throw Bad(text, at - 1, "unknown escape");
            }
        }
    }

    /// <summary>The object on one line, keys in their order.</summary>
    public static string Write(JsonObject o)
    {
        var s = new StringBuilder();
        Write(s, o);
        return s.ToString();
    }

    private static void Write(StringBuilder s, object? value)
    {
        switch (value)
        {
            case null: s.Append("null"); break;
            case bool b: s.Append(b ? "true" : "false"); break;
            case string text: Quote(s, text); break;
            // int and long are written as well, though the parser yields only double, so callers
            // can store counts in an object directly.
            case int i: s.Append(i.ToString(CultureInfo.InvariantCulture)); break;
            case long l: s.Append(l.ToString(CultureInfo.InvariantCulture)); break;
            // "R" keeps the double round-trippable, and the invariant culture keeps '.' as the
            // decimal point whatever the locale.
            case double d: s.Append(d.ToString("R", CultureInfo.InvariantCulture)); break;
            case JsonObject o:
                s.Append('{');
                var first = true;
                foreach (var item in o.Items)
                {
                    if (!first) s.Append(',');
                    first = false;
                    Quote(s, item.Key);
                    s.Append(':');
                    Write(s, item.Value);
                }
                s.Append('}');
                break;
            // The parser's List<object?> is the same runtime type as List<object>, so parsed
            // arrays are matched here.
            case List<object> list:
                s.Append('[');
                for (var i = 0; i < list.Count; i++)
                {
                    if (i > 0) s.Append(',');
                    Write(s, list[i]);
                }
                s.Append(']');
                break;
            // Any other type, such as a float or an array, is refused rather than written with
            // ToString.
            default: throw new ArgumentException("no JSON form for " + value.GetType().Name);
        }
    }

    private static void Quote(StringBuilder s, string text)
    {
        s.Append('"');
        foreach (var c in text)
        {
            switch (c)
            {
                case '"': s.Append("\\\""); break;
                case '\\': s.Append("\\\\"); break;
                case '\n': s.Append("\\n"); break;
                case '\r': s.Append("\\r"); break;
                case '\t': s.Append("\\t"); break;
                default:
                    if (c < ' ') s.Append("\\u").Append(((int)c).ToString("x4"));
                    else s.Append(c);
                    break;
            }
        }
        s.Append('"');
    }
}

/// <summary>The JSON lines the app reads: one event an output line, only when enabled.</summary>
internal static class Lines
{
    /// <summary>
    /// False until set; while it is false, Write drops every event.
    /// </summary>
    public static bool Enabled;

    public static JsonObject Event(string name, params (string Key, object? Value)[] fields)
    {
        // "event" is set before the given fields, which are then added in the order they were
        // passed.
        var o = new JsonObject { ["event"] = name };
        foreach (var (key, value) in fields) o[key] = value;
        return o;
    }

    public static void Write(JsonObject line)
    {
        if (!Enabled) return;
        // Flushing after each line lets the reader see each event at once instead of when a buffer
        // fills.
        try { Console.Out.WriteLine(Json.Write(line)); Console.Out.Flush(); }
        catch (IOException) { } // a closed stdout must not stop the work
    }
}
