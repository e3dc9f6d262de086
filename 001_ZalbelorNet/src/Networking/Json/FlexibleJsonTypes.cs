/*
 * Wraps long, string, id, bool, double and int values in structs so that incoming JSON may send a
 * value either as a number or as a string. Each struct's JsonConverter attribute makes
 * System.Text.Json read and write it through the matching lenient converter below. A wrapped value
 * reads back as its plain type through an implicit conversion. On read, each converter turns the
 * token it accepts into the target type. Any other token becomes a default (0, empty string, false
 * or an empty list) after the reader skips it. On write, each converter emits the canonical JSON
 * form, so a value read from a numeric string is written back as a number.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalbelor.Net.Networking.Json;

/// <summary>
/// Because of the attribute, any model property of this type goes through FlexibleLongConverter
/// with no converter registered in the options.
/// </summary>
[JsonConverter(typeof(FlexibleLongConverter))]
public readonly struct FlexibleLong : IEquatable<FlexibleLong>
{
    public long Value { get; }
    public FlexibleLong(long value) => Value = value;
    public static implicit operator long(FlexibleLong flexible) => flexible.Value;
    public static implicit operator FlexibleLong(long value) => new(value);
    /// <summary>
    /// Equality compares only the wrapped value, so a FlexibleLong and the long it came from, once
    /// converted, compare equal.
    /// </summary>
    public bool Equals(FlexibleLong other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is FlexibleLong other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(FlexibleLong left, FlexibleLong right) => left.Equals(right);
    public static bool operator !=(FlexibleLong left, FlexibleLong right) => !left.Equals(right);
    /// <summary>
    /// Invariant culture keeps the text free of culture-specific sign or digit forms, so it stays a
    /// valid JSON-style number.
    /// </summary>
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

[JsonConverter(typeof(FlexibleStringConverter))]
public readonly struct FlexibleString : IEquatable<FlexibleString>
{
    public string Value { get; }
    public FlexibleString(string value) => Value = value;
    public static implicit operator string(FlexibleString flexible) => flexible.Value;
    public static implicit operator FlexibleString(string value) => new(value);
    public bool Equals(FlexibleString other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is FlexibleString other && Equals(other);
    /// <summary>
    /// Hashes ordinally to match ==, which compares strings ordinally, so equal values always hash
    /// alike.
    /// </summary>
    public override int GetHashCode() => Value.GetHashCode(StringComparison.Ordinal);
    public static bool operator ==(FlexibleString left, FlexibleString right) => left.Equals(right);
    public static bool operator !=(FlexibleString left, FlexibleString right) => !left.Equals(right);
    public override string ToString() => Value;
}

[JsonConverter(typeof(FlexibleIdConverter))]
public readonly struct FlexibleId : IEquatable<FlexibleId>
{
    public string Value { get; }
    public FlexibleId(string value) => Value = value;
    public static implicit operator string(FlexibleId flexible) => flexible.Value;
    public static implicit operator FlexibleId(string value) => new(value);
    public bool Equals(FlexibleId other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is FlexibleId other && Equals(other);
    /// <summary>
    /// Hashes ordinally, for the same reason as FlexibleString: it keeps the hash consistent with
    /// ordinal ==.
    /// </summary>
    public override int GetHashCode() => Value.GetHashCode(StringComparison.Ordinal);
    public static bool operator ==(FlexibleId left, FlexibleId right) => left.Equals(right);
    public static bool operator !=(FlexibleId left, FlexibleId right) => !left.Equals(right);
    public override string ToString() => Value;
}

[JsonConverter(typeof(FlexibleBoolConverter))]
public readonly struct FlexibleBool : IEquatable<FlexibleBool>
{
    public bool Value { get; }
    public FlexibleBool(bool value) => Value = value;
    public static implicit operator bool(FlexibleBool flexible) => flexible.Value;
    public static implicit operator FlexibleBool(bool value) => new(value);
    public bool Equals(FlexibleBool other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is FlexibleBool other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(FlexibleBool left, FlexibleBool right) => left.Equals(right);
    public static bool operator !=(FlexibleBool left, FlexibleBool right) => !left.Equals(right);
    /// <summary>
    /// Produces the lowercase JSON literals rather than bool.ToString's "True"/"False".
    /// </summary>
    public override string ToString() => Value ? "true" : "false";
}

[JsonConverter(typeof(FlexibleDoubleConverter))]
public readonly struct FlexibleDouble : IEquatable<FlexibleDouble>
{
    public double Value { get; }
    public FlexibleDouble(double value) => Value = value;
    public static implicit operator double(FlexibleDouble flexible) => flexible.Value;
    public static implicit operator FlexibleDouble(double value) => new(value);
    /// <summary>
    /// Uses double.Equals instead of ==, so NaN equals NaN and Equals stays consistent with
    /// GetHashCode.
    /// </summary>
    public bool Equals(FlexibleDouble other) => Value.Equals(other.Value);
    public override bool Equals(object? obj) => obj is FlexibleDouble other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(FlexibleDouble left, FlexibleDouble right) => left.Equals(right);
    public static bool operator !=(FlexibleDouble left, FlexibleDouble right) => !left.Equals(right);
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

[JsonConverter(typeof(FlexibleIntConverter))]
public readonly struct FlexibleInt : IEquatable<FlexibleInt>
{
    public int Value { get; }
    public FlexibleInt(int value) => Value = value;
    public static implicit operator int(FlexibleInt flexible) => flexible.Value;
    public static implicit operator FlexibleInt(int value) => new(value);
    public bool Equals(FlexibleInt other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is FlexibleInt other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(FlexibleInt left, FlexibleInt right) => left.Equals(right);
    public static bool operator !=(FlexibleInt left, FlexibleInt right) => !left.Equals(right);
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// A list of strings that is lenient about its JSON shape: an array, or a single
/// string standing for a one-element list.
/// </summary>
[JsonConverter(typeof(FlexibleStringListConverter))]
public readonly struct FlexibleStringList
{
    /// <summary>
    /// Holds null in a default-constructed struct; the converter's Write treats that as an empty
    /// list.
    /// </summary>
    public IReadOnlyList<string> Values { get; }
    public FlexibleStringList(IReadOnlyList<string> values) => Values = values;
}

/// <summary>
/// Reads a number as an <c>int</c>, accepting both JSON numbers and numeric strings.
/// </summary>
public sealed class FlexibleIntConverter : JsonConverter<FlexibleInt>
{
    public override FlexibleInt Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            // Parses the text as a double and truncates it toward zero through the cast, so "12.9"
            // gives 12 and "-3.7" gives -3. The styles allow no surrounding whitespace or
            // thousands separators, so " 5" or "1,000" fails to parse and yields 0, as does a null
            // string.
            case JsonTokenType.String:
                return new FlexibleInt(double.TryParse(
                    reader.GetString(),
                    System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowExponent,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var fromString) ? (int)fromString : 0);
            case JsonTokenType.Number:
                // TryGetInt32 fails for fractional numbers or numbers outside int range; such
                // numbers fall through to GetDouble and are truncated, so 7.5 reads as 7.
                if (reader.TryGetInt32(out var integer))
                {
                    return new FlexibleInt(integer);
                }

                return new FlexibleInt((int)reader.GetDouble());
            default:
                // For null, a boolean, an object or an array, Skip moves past the whole value.
                // This leaves the reader on that value's last token, which the serializer requires
                // after Read returns. The result is 0.
                reader.Skip();
                return new FlexibleInt(0);
        }
    }

    /// <summary>
    /// Always writes a JSON number, even when the input was a numeric string.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, FlexibleInt value, JsonSerializerOptions options) => writer.WriteNumberValue(value.Value);
}

/// <summary>
/// Reads a number as a <c>long</c>. See <see cref="FlexibleIntConverter"/>.
/// </summary>
public sealed class FlexibleLongConverter : JsonConverter<FlexibleLong>
{
    public override FlexibleLong Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            // Same string handling as FlexibleIntConverter, with the truncated double cast to
            // long: "42.8" gives 42, and unparseable text gives 0.
            case JsonTokenType.String:
                return new FlexibleLong(double.TryParse(
                    reader.GetString(),
                    System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowExponent,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var fromString) ? (long)fromString : 0);
            case JsonTokenType.Number:
                // The integer path keeps full 64-bit precision. Only fractional or out-of-range
                // numbers go through the lossy double fallback.
                if (reader.TryGetInt64(out var integer))
                {
                    return new FlexibleLong(integer);
                }

                return new FlexibleLong((long)reader.GetDouble());
            default:
                reader.Skip();
                return new FlexibleLong(0);
        }
    }

    public override void Write(Utf8JsonWriter writer, FlexibleLong value, JsonSerializerOptions options) => writer.WriteNumberValue(value.Value);
}

/// <summary>
/// Reads a value as a <c>string</c>, stringifying numbers.
/// </summary>
public sealed class FlexibleStringConverter : JsonConverter<FlexibleString>
{
    public override FlexibleString Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                // A JSON string is taken as is, with null folded to empty so Value is never null
                // after a read.
                return new FlexibleString(reader.GetString() ?? string.Empty);
            case JsonTokenType.Number:
                // Integer numbers become their invariant decimal text, so 42 reads as "42".
                if (reader.TryGetInt64(out var integer))
                {
                    return new FlexibleString(integer.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                // A fractional number is truncated before stringifying, so 3.9 reads as "3", not
                // "3.9".
                return new FlexibleString(((long)reader.GetDouble()).ToString(System.Globalization.CultureInfo.InvariantCulture));
            default:
                reader.Skip();
                // null, true/false, objects and arrays all read as an empty string, so a JSON true
                // does not become "true".
                return new FlexibleString(string.Empty);
        }
    }

    /// <summary>
    /// Always writes a JSON string, so a numeric input round-trips as a quoted string.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, FlexibleString value, JsonSerializerOptions options) => writer.WriteStringValue(value.Value);
}

/// <summary>
/// Reads an identifier as a string, stringifying integer numbers and normalising
/// JSON null and other shapes to empty.
/// </summary>
public sealed class FlexibleIdConverter : JsonConverter<FlexibleId>
{
    public override FlexibleId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return new FlexibleId(reader.GetString() ?? string.Empty);
            case JsonTokenType.Number:
                if (reader.TryGetInt64(out var integer))
                {
                    // Integer ids become their decimal text, so 1001 and "1001" read as equal
                    // FlexibleIds.
                    return new FlexibleId(integer.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                // Unlike FlexibleStringConverter, a fractional or out-of-long-range number yields
                // an empty id instead of a truncated one.
                return new FlexibleId(string.Empty);
            default:
                reader.Skip();
                return new FlexibleId(string.Empty);
        }
    }

    public override void Write(Utf8JsonWriter writer, FlexibleId value, JsonSerializerOptions options) => writer.WriteStringValue(value.Value);
}

/// <summary>
/// Reads a boolean value, accepting <c>0</c>/<c>1</c> and
/// <c>true</c>/<c>false</c> as 115 may alternate representations.
/// </summary>
public sealed class FlexibleBoolConverter : JsonConverter<FlexibleBool>
{
    public override FlexibleBool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.True:
                return new FlexibleBool(true);
            case JsonTokenType.False:
                return new FlexibleBool(false);
            case JsonTokenType.Number:
                // Any nonzero number is true, so 2 and -1 read as true and 0 reads as false.
                if (reader.TryGetInt64(out var integerValue))
                {
                    return new FlexibleBool(integerValue != 0);
                }

                // The double path handles fractional numbers: 0.5 is true and 0.0 is false.
                return new FlexibleBool(reader.GetDouble() != 0);
            case JsonTokenType.String:
                var text = reader.GetString() ?? string.Empty;
                // Only "1" or a case-insensitive "true" read as true. Any other text, including
                // "yes", "0", "" or " true" with a space, reads as false.
                return new FlexibleBool(text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase));
            default:
                reader.Skip();
                return new FlexibleBool(false);
        }
    }

    public override void Write(Utf8JsonWriter writer, FlexibleBool value, JsonSerializerOptions options) => writer.WriteBooleanValue(value.Value);
}

/// <summary>
/// Reads a numeric field as a <c>double</c>, accepting both JSON numbers and
/// numeric strings.
/// </summary>
public sealed class FlexibleDoubleConverter : JsonConverter<FlexibleDouble>
{
    public override FlexibleDouble Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            // The text is parsed with the same restricted styles as the integer converters but
            // kept unrounded, so "2.5" reads as 2.5; unparseable text gives 0.0.
            case JsonTokenType.String:
                return new FlexibleDouble(double.TryParse(
                    reader.GetString(),
                    System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowExponent,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var fromString) ? fromString : 0.0);
            case JsonTokenType.Number:
                // Numbers are taken through GetDouble without any integer fast path, since no
                // truncation is wanted here.
                return new FlexibleDouble(reader.GetDouble());
            default:
                reader.Skip();
                return new FlexibleDouble(0);
        }
    }

    public override void Write(Utf8JsonWriter writer, FlexibleDouble value, JsonSerializerOptions options) => writer.WriteNumberValue(value.Value);
}

/// <summary>
/// Reads a list of strings, accepting an array or a single string; an empty
/// string reads as an empty list.
/// </summary>
public sealed class FlexibleStringListConverter : JsonConverter<FlexibleStringList>
{
    public override FlexibleStringList Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.StartArray:
                var items = new List<string>();
                // Reads element by element until the closing EndArray token, so the reader ends on
                // that token as the serializer expects.
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    switch (reader.TokenType)
                    {
                        case JsonTokenType.String:
                            // String elements are kept as is; a null string is stored as empty.
                            items.Add(reader.GetString() ?? string.Empty);
                            break;
                        case JsonTokenType.Number:
                            // Numeric elements are stringified the way FlexibleStringConverter
                            // does: 7 gives "7" and 7.9 gives "7".
                            items.Add(reader.TryGetInt64(out var int64) ? int64.ToString(System.Globalization.CultureInfo.InvariantCulture) : ((long)reader.GetDouble()).ToString(System.Globalization.CultureInfo.InvariantCulture));
                            break;
                        default:
                            // null, boolean, object or nested array elements are skipped and
                            // recorded as an empty string. The list keeps one entry per array
                            // element, so ["a", null, "b"] reads as three items.
                            reader.Skip();
                            items.Add(string.Empty);
                            break;
                    }
                }

                return new FlexibleStringList(items);
            case JsonTokenType.String:
                var text = reader.GetString() ?? string.Empty;
                // A lone string becomes a one-element list, except the empty string, which gives
                // an empty list rather than [""].
                return new FlexibleStringList(text.Length == 0 ? [] : [text]);
            default:
                reader.Skip();
                // null, numbers, booleans and objects at the top level read as an empty list.
                return new FlexibleStringList([]);
        }
    }

    public override void Write(Utf8JsonWriter writer, FlexibleStringList value, JsonSerializerOptions options)
    {
        // Always writes an array, so a value read from a single string is written back as a
        // one-element array.
        writer.WriteStartArray();
        // Falls back to an empty sequence when Values is null, as in a default-constructed
        // FlexibleStringList, and then writes [].
        foreach (var item in value.Values ?? [])
        {
            writer.WriteStringValue(item);
        }

        writer.WriteEndArray();
    }
}
