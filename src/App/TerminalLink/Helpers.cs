using System;
using System.Collections;
using System.IO.Ports;
using System.Resources;

namespace App.TerminalLink
{
    /// <summary>
    /// Every method here comes down to a single 'as string' cast.
    /// </summary>
    internal static class ParamReader
    {
        public static string ReadString(object value)
        {
            // This is a cast, not a conversion. Any non-string, such as the int 5, gives null, and
            // null stays null.
            return value as string;
        }

        public static string AsString(object value)
        {
            return ReadString(value);
        }

        public static string ToText(object value)
        {
            return ReadString(value);
        }
    }

    internal static class LogFormatter
    {
        public static string Format(object a, object b)
        {
            // string.Concat treats a null argument as empty, so Format(null, null) gives "" rather
            // than throwing.
            return string.Concat(a, b);
        }
    }

    internal static class ErrorFormatter
    {
        public static string Format(string a, string b)
        {
            // Either argument may be null; string addition takes it as empty.
            return a + b;
        }

        public static string Invoke(string a, string b)
        {
            return Format(a, b);
        }
    }

    internal static class StringFormatter
    {
        public static string Format(string a, string b, string c)
        {
            return a + b + c;
        }

        public static string Concat(string a, string b, string c)
        {
            return Format(a, b, c);
        }
    }

    internal static class MessageBuilder
    {
        public static object[] Create(int length)
        {
            return new object[length];
        }
    }

    internal static class StringArrayFactory
    {
        public static string[] Create(int length)
        {
            return new string[length];
        }
    }

    internal static class ArgumentJoiner
    {
        public static string Join(string[] parts)
        {
            return string.Concat(parts);
        }
    }

    internal static class Placeholders
    {
        public static readonly SerialPort NullPort = null;
    }

    internal static class ArrayLengths
    {
        public static long Get(Array array)
        {
            // LongLength also counts arrays past int.MaxValue elements. A null array throws
            // NullReferenceException.
            return array.LongLength;
        }
    }

    internal static class ByteBuffers
    {
        public static byte[] Create(int length)
        {
            return new byte[length];
        }
    }

    internal static class DictionaryEntryConverter
    {
        public static DictionaryEntry FromObject(object entry)
        {
            // This is an unboxing cast. Anything but a boxed DictionaryEntry throws
            // InvalidCastException, and null throws NullReferenceException.
            return (DictionaryEntry)entry;
        }
    }

    internal static class ResourceReaderType
    {
        public static readonly Type ResourceSetType = typeof(ResourceSet);
    }

    internal static class DisposableHelper
    {
        public static IDisposable AsDisposable(object value)
        {
            return value as IDisposable;
        }
    }

    /// <summary>
    /// Inside this namespace the name hides System.StringComparer.
    /// </summary>
    internal static class StringComparer
    {
        /// <summary>True when the two strings differ.</summary>
        public static bool Invoke(string a, string b)
        {
            // The comparison is ordinal and case-sensitive. Two nulls count as equal, so this
            // gives false for them.
            return !string.Equals(a, b);
        }
    }
}
