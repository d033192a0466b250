/*
 * Compares an expected registry value with one read back. Two nulls count as equal, strings
 * compare case-insensitively, and integer types compare by numeric value.
 */
using System;
using System.Globalization;

namespace JaldeZo.Services.Network;

internal static class RegistryValueComparer
{
    public static bool AreEqual(object? expected, object? actual)
    {
        if (expected is null || actual is null)
        {
            return expected is null && actual is null;
        }

        if (expected is string expectedText)
        {
            // A non-string actual value becomes null through the as cast, so the expected "High"
            // never matches a number.
            return string.Equals(expectedText, actual as string, StringComparison.OrdinalIgnoreCase);
        }

        // Un DWORD leído del registro puede llegar como int, long o uint según la ruta de acceso.
        return TryInt(expected, out var expectedNumber) && TryInt(actual, out var actualNumber)
            && expectedNumber == actualNumber;
    }

    public static bool TryInt(object? value, out long result)
    {
        result = 0;

        // Only int, long, uint, short and byte widen to long. Strings, ulong, sbyte, ushort and
        // floating-point values return false, which makes the comparison fail.
        if (value is int or long or uint or short or byte)
        {
            result = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            return true;
        }

        return false;
    }
}
