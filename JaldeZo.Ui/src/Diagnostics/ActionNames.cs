using System.Runtime.CompilerServices;

namespace JaldeZo.Ui.Diagnostics;

/// <summary>
/// Nombres legibles de los métodos de comando: el nombre que el compilador genera para una
/// lambda (<c>&lt;Metodo&gt;b__43_0</c>) se reduce a <c>Metodo.lambda</c>; los demás nombres
/// pasan tal cual.
/// </summary>
public static class ActionNames
{
    public static string Describe(string methodName)
    {
        // Names that don't start with '<' are returned unchanged; null becomes an empty string.
        if (string.IsNullOrEmpty(methodName) || methodName[0] != '<')
        {
            return methodName ?? string.Empty;
        }

        string trimmed = methodName.TrimStart('<');
        // Cuts at the first '>' or '|'. For example, "<OnSave>b__43_0" becomes "OnSave.lambda".
        int end = trimmed.IndexOfAny(new[] { '>', '|' });
        return (end > 0 ? trimmed[..end] : trimmed) + ".lambda";
    }
}
