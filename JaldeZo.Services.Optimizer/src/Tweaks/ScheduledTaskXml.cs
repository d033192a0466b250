using System.Xml;
using System.Xml.Linq;

namespace JaldeZo.Services.Optimizer.Tweaks;

/// <summary>
/// Lectura defensiva del <c>Enabled</c> de una tarea en el XML de <c>schtasks /Query /XML</c>: 
/// parser endurecido (sin DTD ni resolvers de red) y detección de documento ausente o malformado.
/// </summary>
internal static class ScheduledTaskXml
{
    /// <summary>
    /// <c>true</c>/<c>false</c> según el elemento <c>Settings/Enabled</c>; <c>true</c> por
    /// omisión cuando el elemento no está (el valor es el predeterminado del esquema); <c>null</c>
    /// si el documento no se puede parsear.
    /// </summary>
    public static bool? ParseEnabled(string? output)
    {
        // The XML is read from the first '<', so any leading text before the document is skipped;
        // output with no '<' at all is treated as unparseable.
        var start = (output ?? string.Empty).IndexOf('<');
        if (start < 0)
        {
            return null;
        }

        try
        {
            // DTDs are prohibited and no resolver is set, so the parser never fetches external
            // content or expands entities.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 0
            };

            using var reader = XmlReader.Create(new StringReader(output![start..]), settings);
            var root = XDocument.Load(reader).Root;
            // Only a root named Task is accepted; names are matched by local name, so the task XML
            // namespace does not matter.
            if (root?.Name.LocalName != "Task")
            {
                return null;
            }

            var enabled = root.Elements()
                .FirstOrDefault(e => e.Name.LocalName == "Settings")?
                .Elements()
                .FirstOrDefault(e => e.Name.LocalName == "Enabled");

            // A missing Enabled element counts as true; unrecognised text returns null rather than
            // a guess.
            return enabled is null ? true : bool.TryParse(enabled.Value.Trim(), out var parsed) ? parsed : null;
        }
        catch (Exception ex) when (ex is XmlException or InvalidOperationException)
        {
            return null;
        }
    }
}
