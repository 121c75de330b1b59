using System.Text.Json;

namespace GrandeurLink.Core;

/// <summary>Reads protocol messages; every violation is a ProtocolException.</summary>
public static class ProtocolJson
{
    public static JsonDocument Parse(ReadOnlyMemory<byte> json, int maxBytes)
    {
        // Checked before parsing, so an oversized message is refused without building a document.
        if (json.Length > maxBytes) throw new ProtocolException("Message too large.");
        JsonDocument document;
        // A message nested deeper than 8 levels fails to parse and is reported as malformed.
        try { document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 }); }
        catch (JsonException) { throw new ProtocolException("Malformed message."); }
        if (document.RootElement.ValueKind == JsonValueKind.Object) return document;
        // The document is disposed here because on this path it never reaches the caller.
        document.Dispose();
        throw new ProtocolException("A message must be an object.");
    }

    public static string String(JsonElement element, string name, int maxLength)
    {
        // The length limit counts UTF-16 characters, not bytes.
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String ||
            value.GetString()!.Length > maxLength) throw new ProtocolException($"Invalid {name}.");
        return value.GetString()!;
    }

    public static long Integer(JsonElement element, string name, long min, long max)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt64(out var number) || number < min || number > max) throw new ProtocolException($"Invalid {name}.");
        return number;
    }

    public static void VersionTwo(JsonElement element) => Integer(element, "version", 2, 2);

    public static InputCommand ParseInput(JsonElement element)
    {
        var type = String(element, "type", 32);
        return type switch
        {
            "move" when element.TryGetProperty("x", out _) => new InputCommand(type, X: Number(element, "x", 0, 1), Y: Number(element, "y", 0, 1)),
            "move" => new InputCommand(type, Dx: Number(element, "dx", -10000, 10000), Dy: Number(element, "dy", -10000, 10000)),
            "click" => new InputCommand(type,
                Button: String(element, "button", 8) is ("left" or "right" or "middle") and var button ? button : throw new ProtocolException("Invalid button."),
                Count: element.TryGetProperty("count", out _) ? (int)Integer(element, "count", 1, 3) : 1,
                X: Optional(element, "x", 0, 1), Y: Optional(element, "y", 0, 1)),
            "scroll" => new InputCommand(type, Dx: Number(element, "dx", -100, 100), Dy: Number(element, "dy", -100, 100)),
            "key" => new InputCommand(type, Key: String(element, "key", 32)),
            "text" => new InputCommand(type, Text: String(element, "text", 1024)),
            _ => throw new ProtocolException("Unknown command."),
        };
    }

    private static double Number(JsonElement element, string name, double min, double max) =>
        Optional(element, name, min, max) ?? throw new ProtocolException($"Invalid {name}.");

    private static double? Optional(JsonElement element, string name, double min, double max)
    {
        if (!element.TryGetProperty(name, out var value)) return null;
        if (value.ValueKind != JsonValueKind.Number || value.GetDouble() is var number && (number < min || number > max))
            throw new ProtocolException($"Invalid {name}.");
        return number;
    }
}
