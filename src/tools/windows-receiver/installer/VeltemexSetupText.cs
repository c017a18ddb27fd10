using System;
using System.Globalization;
using System.Text;

internal static class VeltemexSetupText
{
    internal static string SafeError(Exception error)
    {
        if (error == null || string.IsNullOrEmpty(error.Message))
        {
            return "An unexpected setup error occurred.";
        }
        return OneLine(error.Message);
    }

    internal static string OneLine(string text)
    {
        StringBuilder line = new StringBuilder(text ?? string.Empty);
        for (int index = 0; index < line.Length; index++)
        {
            if (char.IsControl(line[index]))
            {
                line[index] = ' ';
            }
        }
        return line.ToString().Trim();
    }

    internal static string QuoteWindowsArgument(string argument)
    {
        StringBuilder quoted = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char character in argument)
        {
            if (character == '\\')
            {
                backslashes++;
                continue;
            }
            quoted.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
            quoted.Append(character);
            backslashes = 0;
        }
        quoted.Append('\\', backslashes * 2);
        quoted.Append('"');
        return quoted.ToString();
    }

    internal static bool IsPortableName(string name)
    {
        if (string.IsNullOrEmpty(name) || name == "." || name == "..")
        {
            return false;
        }
        foreach (char character in name)
        {
            bool allowed = (character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z') ||
                (character >= '0' && character <= '9') || character == '.' || character == '-' || character == '_';
            if (!allowed)
            {
                return false;
            }
        }
        return true;
    }

    internal static bool IsLowerHexSha256(string value)
    {
        if (value == null || value.Length != 64)
        {
            return false;
        }
        foreach (char character in value)
        {
            if ((character < '0' || character > '9') && (character < 'a' || character > 'f'))
            {
                return false;
            }
        }
        return true;
    }

    internal static string LowerHex(byte[] bytes)
    {
        StringBuilder hex = new StringBuilder(bytes.Length * 2);
        foreach (byte value in bytes)
        {
            hex.Append(value.ToString("x2", CultureInfo.InvariantCulture));
        }
        return hex.ToString();
    }

    internal static bool FixedTimeEquals(string left, string right)
    {
        if (left == null || right == null)
        {
            return false;
        }
        int difference = left.Length ^ right.Length;
        for (int index = 0; index < left.Length && index < right.Length; index++)
        {
            difference |= left[index] ^ right[index];
        }
        return difference == 0;
    }
}
