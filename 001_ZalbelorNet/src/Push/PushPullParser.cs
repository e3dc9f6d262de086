/*
 * Turns a pull response body into a PushPullData. ParsePullData parses the JSON and requires an
 * object root with a data object carrying max_id or list. It collects each list entry's integer
 * type and passes type-138 entries to PurchaseQrEvent to build purchase QR events. Entries of type
 * 599999 are unwrapped to their inner data object's t before they are classified. Malformed JSON
 * or an unexpected top-level shape yields null, while list entries without an integer t are only
 * skipped.
 */
using System.Globalization;
using System.Text.Json;

namespace Zalbelor.Net.Push;

public static class PushPullParser
{
    public static PushPullData? ParsePullData(string bodyStr)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(bodyStr);
        }
        catch (JsonException)
        {
            return null;
        }

        // The document is disposed when this block ends, so no JsonElement may outlive it; the
        // result holds only strings and ints.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                return null;

            var hasMaxId = data.TryGetProperty("max_id", out var maxIdElement);
            var hasList = data.TryGetProperty("list", out var listElement);
            // A data object with neither key is rejected, while one with only max_id still yields
            // an empty type list.
            if (!hasMaxId && !hasList)
                return null;

            var types = new List<int>();
            var purchaseQrEvents = new List<PushPurchaseQrEvent>();
            // The list is read only if every element is an object; a single non-object element
            // makes the whole list be ignored, leaving types empty rather than failing.
            if (hasList && listElement.ValueKind == JsonValueKind.Array && IsArrayOfObjects(listElement))
            {
                foreach (var item in listElement.EnumerateArray())
                {
                    // Entries without a t that fits in Int32 are dropped and not recorded in
                    // types.
                    if (!TryGetInt(item, "t", out var parsedType))
                        continue;

                    JsonElement? unwrappedDataElement = null;
                    // A 599999 wrapper whose inner data object has its own t takes that inner
                    // type: {t:599999,data:{t:138,...}} is counted as 138, and its inner object is
                    // what PurchaseQrEvent inspects. Without an inner t the entry stays 599999.
                    if (parsedType == 599999 &&
                        item.TryGetProperty("data", out var dataElement) &&
                        dataElement.ValueKind == JsonValueKind.Object &&
                        TryGetInt(dataElement, "t", out var innerType))
                    {
                        parsedType = innerType;
                        unwrappedDataElement = dataElement;
                    }

                    if (parsedType == 138)
                    {
                        // PurchaseQrEvent reads a data property from the element it is given, so
                        // for an unwrapped entry it reads the inner object's data.
                        var purchaseQrEvent = PurchaseQrEvent(unwrappedDataElement ?? item);
                        if (purchaseQrEvent is not null)
                            purchaseQrEvents.Add(purchaseQrEvent);
                    }

                    // The type is recorded even when no purchase event could be built from the
                    // entry.
                    types.Add(parsedType);
                }
            }

            string? maxId = null;
            if (hasMaxId)
            {
                // max_id may arrive as a string or as a number that fits in Int64; any other kind,
                // or a larger number, leaves maxId null.
                if (maxIdElement.ValueKind == JsonValueKind.String)
                {
                    maxId = maxIdElement.GetString();
                }
                else if (maxIdElement.ValueKind == JsonValueKind.Number &&
                         maxIdElement.TryGetInt64(out var numericMaxId))
                {
                    maxId = numericMaxId.ToString(CultureInfo.InvariantCulture);
                }
            }

            // A missing or non-integer is_left defaults to 0.
            var isLeft = TryGetInt(data, "is_left", out var parsedIsLeft) ? parsedIsLeft : 0;
            return new PushPullData(maxId, isLeft, types, purchaseQrEvents);
        }
    }

    /// <summary>
    /// Reads item.data, which may be an object or a JSON-encoded string, and returns an event only
    /// when its data_type string begins with dpm_qrcode; any other shape returns null.
    /// </summary>
    internal static PushPurchaseQrEvent? PurchaseQrEvent(JsonElement item)
    {
        if (!item.TryGetProperty("data", out var variationElement))
            return null;

        JsonDocument? ownedDoc = null;
        JsonElement parsed;
        if (variationElement.ValueKind == JsonValueKind.Object)
        {
            parsed = variationElement;
        }
        else if (variationElement.ValueKind == JsonValueKind.String)
        {
            try
            {
                // A string payload is parsed into a separate document that this method owns and
                // must dispose.
                ownedDoc = JsonDocument.Parse(variationElement.GetString() ?? "");
            }
            catch (JsonException)
            {
                return null;
            }

            if (ownedDoc.RootElement.ValueKind != JsonValueKind.Object)
            {
                // Disposed here because this path returns before the using block below.
                ownedDoc.Dispose();
                return null;
            }

            parsed = ownedDoc.RootElement;
        }
        else
        {
            return null;
        }

        // ownedDoc is null in the object case, and using a null resource disposes nothing, so the
        // caller's document is left alone.
        using (ownedDoc)
        {
            if (!parsed.TryGetProperty("data_type", out var dataTypeElement) ||
                dataTypeElement.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            var dataType = dataTypeElement.GetString() ?? "";
            // Ordinal prefix match, so the case must match exactly.
            if (!dataType.StartsWith("dpm_qrcode", StringComparison.Ordinal))
                return null;

            var code = "";
            if (parsed.TryGetProperty("c", out var codeElement))
            {
                // c may be a string or an Int64 number; any other kind, or a missing c, gives an
                // empty code instead of rejecting the event.
                code = codeElement.ValueKind switch
                {
                    JsonValueKind.String => codeElement.GetString() ?? "",
                    JsonValueKind.Number when codeElement.TryGetInt64(out var numeric) =>
                        numeric.ToString(CultureInfo.InvariantCulture),
                    _ => ""
                };
            }

            return new PushPurchaseQrEvent(dataType, code);
        }
    }

    /// <summary>
    /// An empty array passes this check.
    /// </summary>
    private static bool IsArrayOfObjects(JsonElement array)
    {
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Succeeds only for a JSON number representable as Int32; strings such as "5" and out-of-range
    /// numbers fail and set value to 0.
    /// </summary>
    private static bool TryGetInt(JsonElement obj, string propertyName, out int value)
    {
        if (obj.TryGetProperty(propertyName, out var element) &&
            element.ValueKind == JsonValueKind.Number &&
            element.TryGetInt32(out value))
        {
            return true;
        }

        value = 0;
        return false;
    }
}
