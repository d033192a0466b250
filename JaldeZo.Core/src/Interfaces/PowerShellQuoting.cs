/*
 * Builds a PowerShell single-quoted string literal from arbitrary text, rejecting control
 * characters and doubling every quote character.
 */
using System;
using System.Text;

namespace JaldeZo.Core.Interfaces;

public static class PowerShellQuoting
{
    /// <summary>
    /// PowerShell treats these typographic single quotes like the ASCII one, so all five must be
    /// escaped.
    /// </summary>
    private static bool IsSingleQuote(char c) =>
        c is '\'' or '‘' or '’' or '‚' or '‛';

    public static string QuoteLiteral(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        var quoted = new StringBuilder(value.Length + 2);
        quoted.Append('\'');

        foreach (var character in value)
        {
            if (char.IsControl(character))
            {
                throw new ArgumentException("El valor contiene caracteres de control no permitidos.", nameof(value));
            }

            quoted.Append(character);

            // Doubling escapes the quote inside the literal: it's becomes 'it''s', and empty input
            // yields ''.
            if (IsSingleQuote(character))
            {
                quoted.Append(character);
            }
        }

        return quoted.Append('\'').ToString();
    }
}
