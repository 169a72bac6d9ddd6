/*
 * Reads the page's JSON arguments: Texto reduces a property to text or null, null becomes each
 * reader's default, and bad text raises an ErrorUsuario whose message the page shows to the user.
 */
namespace Dravonix.Escritorio;

using System.Globalization;
using System.Text.Json;

/// <summary>Lee los argumentos que manda la página; lo que falta o es null vale lo de omisión.</summary>
public static class Args
{
    /// <summary>
    /// A JSON string gives its value; any other kind gives its raw JSON, so the number 5 becomes
    /// "5".
    /// </summary>
    static string? Texto(JsonElement a, string nombre) =>
        !a.TryGetProperty(nombre, out var v) || v.ValueKind == JsonValueKind.Null ? null
        : v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();

    public static string Str(JsonElement a, string nombre, int max = 200, bool requerido = false, string? etiqueta = null)
    {
        var s = Texto(a, nombre)?.Trim() ?? "";
        // The text is trimmed first, so " " counts as missing; with etiqueta "tu nombre" this
        // gives "Falta tu nombre."
        if (requerido && s.Length == 0) throw new ErrorUsuario($"Falta {etiqueta ?? nombre}.");
        if (s.Length > max) throw new ErrorUsuario($"Revisa {etiqueta ?? nombre}: admite a lo más {max} caracteres.");
        return s;
    }

    public static string? StrONull(JsonElement a, string nombre, int max = 200) =>
        Str(a, nombre, max) is { Length: > 0 } s ? s : null;

    /// <summary>
    /// Parsing uses the invariant culture, so "1.5" parses and "1,5" is refused.
    /// </summary>
    public static decimal Dec(JsonElement a, string nombre, decimal porOmision) =>
        Texto(a, nombre) is not { } s ? porOmision
        : decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d
        : throw new ErrorUsuario($"Revisa {nombre}: no es un número.");

    public static long Long(JsonElement a, string nombre, long porOmision = 0) =>
        Texto(a, nombre) is not { } s ? porOmision
        : long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n
        : throw new ErrorUsuario($"Revisa {nombre}: no es un número entero.");

    public static long? LongONull(JsonElement a, string nombre) =>
        Texto(a, nombre) == null ? null : Long(a, nombre);

    /// <summary>
    /// Only a JSON true counts; the string "true" gives false.
    /// </summary>
    public static bool Bool(JsonElement a, string nombre) =>
        a.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.True;
}
