using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using JaldeZo.Core.Models;

namespace JaldeZo.Services.Optimizer;

/// <summary>
/// Edita un documento JSON de configuración de un juego de forma puntual y semántica: localiza la propiedad
/// indicada y conserva el resto intacto. Best-practice: usar las librerías del sistema (System.Text.Json DOM)
/// en vez de manipular con regex un formato jerárquico. Aborta con <see cref="JsonException"/> si el fichero no es JSON.
/// </summary>
public static class JsonConfigEditor
{
    /// <summary>
    /// Property lookups on the parsed nodes ignore case.
    /// </summary>
    private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Settings files with trailing commas or comments still parse; comments are dropped when the
    /// document is written back.
    /// </summary>
    private static readonly JsonDocumentOptions DocOptions =
        new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

    public static string Apply(
        string content,
        IEnumerable<GameConfigTweakDefinition> tweaks,
        out int applied)
    {
        JsonNode root = Parse(content);
        applied = 0;
        foreach (GameConfigTweakDefinition tweak in tweaks)
        {
            Action<JsonNode>? setter = FindSlot(root, tweak.Section, tweak.Key);
            if (setter is not null)
            {
                // Each tweak is parsed into a typed node, so "true" becomes a JSON boolean and
                // "60" a number rather than a string.
                setter(ParseValue(tweak.Value));
                applied++;
            }
        }

        // Single-line input is written back compact and multi-line input indented, keeping roughly
        // the original layout.
        bool multiline = content.Contains('\n');
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = multiline });
    }

    public static string? TryGetValue(string content, string key)
    {
        try
        {
            JsonNode root = Parse(content);
            JsonNode? found = null;
            // An empty section means the whole document is searched; onFound records the node that
            // was found.
            FindSlot(root, string.Empty, key, n => found = n);
            if (found is JsonValue v && v.TryGetValue<string>(out string? s))
            {
                return s;
            }

            // Non-string values come back as their JSON text, e.g. a number 60 is returned as
            // "60".
            return found?.ToJsonString();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static JsonNode Parse(string content) =>
        JsonNode.Parse(content, NodeOptions, DocOptions)
            ?? throw new JsonException("El JSON está vacío o es 'null'.");

    private static JsonNode ParseValue(string value)
    {
        // bool.TryParse ignores case, so "True" and "false" both become booleans.
        if (bool.TryParse(value, out bool flag))
        {
            return JsonValue.Create(flag)!;
        }

        // Only whole numbers become JSON numbers; "1.5" fails the long parse and stays a string.
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number))
        {
            return JsonValue.Create(number)!;
        }

        return JsonValue.Create(value)!;
    }

    /// <summary>
    /// Devuelve un escritor para la clave indicada: busca primero dentro de la subsección (p. ej. los
    /// ManualInputSettings/ManualGraphicsSettings, cuyos parámetros comparten nombre con los de la sección
    /// padre <c>UscsOptions</c>) y, si no la encuentra, hace una búsqueda general.
    /// </summary>
    private static Action<JsonNode>? FindSlot(
        JsonNode root, string section, string key, Action<JsonNode>? onFound = null)
    {
        if (!string.IsNullOrWhiteSpace(section))
        {
            // The section is looked up only as a direct child of the root object.
            JsonObject? rootObject = root as JsonObject;
            if (rootObject is not null &&
                rootObject.TryGetPropertyValue(section, out JsonNode? sectionNode) && sectionNode is not null)
            {
                Action<JsonNode>? inSection = Search(sectionNode, key, onFound);
                if (inSection is not null)
                {
                    return inSection;
                }
            }
        }

        return Search(root, key, onFound);
    }

    /// <summary>
    /// Búsqueda recursiva de la primera clave que coincida (ignora mayúsculas), cubriendo JSON anidados
    /// arbitrariamente y dos convenciones habituales:
    ///  1) <c>{ "Key": value }</c>            → reemplaza esa propiedad.
    ///  2) <c>{ "Name": "Key", "Value": v }</c> → reemplaza "Value".
    /// </summary>
    [SuppressMessage("Design", "CA1502", Justification = "Two JSON shapes (key/value-pair) cannot be merged into one branchless check.")]
    private static Action<JsonNode>? Search(JsonNode node, string key, Action<JsonNode>? onFound)
    {
        if (node is JsonObject obj)
        {
            foreach (KeyValuePair<string, JsonNode?> prop in obj)
            {
                // Matching keys whose value is an object or array are skipped, so a leaf is never
                // replaced by a scalar that would drop a whole subtree.
                if (string.Equals(prop.Key, key, StringComparison.OrdinalIgnoreCase) &&
                    prop.Value is not (JsonObject or JsonArray))
                {
                    onFound?.Invoke(prop.Value!);
                    // The stored property name keeps its original casing, so the setter overwrites
                    // that property instead of adding a second one with different case.
                    string name = prop.Key;
                    return value => obj[name] = value;
                }
            }

            // Because lookups ignore case, "name" and "value" also match "Name" and "Value".
            if (obj.TryGetPropertyValue("name", out JsonNode? nameNode) &&
                nameNode is JsonValue nameValue &&
                nameValue.TryGetValue<string>(out string? entryName) &&
                string.Equals(entryName, key, StringComparison.OrdinalIgnoreCase) &&
                obj.ContainsKey("value"))
            {
                onFound?.Invoke(obj["value"]!);
                return value => obj["value"] = value;
            }

            // Direct properties and the name/value form are checked before any child, so a match
            // at a shallower level wins over a deeper one.
            foreach (KeyValuePair<string, JsonNode?> prop in obj)
            {
                if (prop.Value is (JsonObject or JsonArray))
                {
                    Action<JsonNode>? deep = Search(prop.Value, key, onFound);
                    if (deep is not null)
                    {
                        return deep;
                    }
                }
            }
        }
        else if (node is JsonArray arr)
        {
            foreach (JsonNode? item in arr)
            {
                if (item is (JsonObject or JsonArray))
                {
                    Action<JsonNode>? deep = Search(item, key, onFound);
                    if (deep is not null)
                    {
                        return deep;
                    }
                }
            }
        }

        return null;
    }
}
