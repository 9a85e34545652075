/*
 * Runs one Windows access-control operation and, on success, writes a single JSON document to
 * standard output and returns 0. On any escaped exception it writes the exception type and message
 * to standard error and returns 1. Main checks the argument shape and then dispatches: "owner"
 * goes to FsSafeWindowsOwnerQuery, "paths" goes to a batch that reads a JSON array of strings from
 * standard input, and every other operation goes to FsSafeWindowsBridge with the path from
 * FS_SAFE_WINDOWS_SECURITY_PATH. A small JSON reader and writer cover only these exchanges, and
 * batch input and output share one byte budget.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

/// <summary>JSON security boundary for the Windows per-user DACL verifier.</summary>
public static class FsSafeWindowsHelper
{
    /// <summary>
    /// Byte budget of 2^24 (16 MiB), applied both to the captured batch input and to the UTF-8 size
    /// of the batch output.
    /// </summary>
    const int Limit = 16777216;
    /// <summary>
    /// The true flag makes invalid UTF-8 throw instead of being replaced, so malformed input ends
    /// as an EINVAL failure in Paths.
    /// </summary>
    static readonly Encoding Utf8 = new UTF8Encoding(false, true);

    /// <summary>Run one helper operation and print its single JSON document.</summary>
    public static int Main(string[] args)
    {
        try
        {
            // No byte-order mark, so standard output starts directly with the JSON.
            Console.OutputEncoding = new UTF8Encoding(false);
            bool owner = args.Length != 0 && string.Equals(args[0], "owner", StringComparison.OrdinalIgnoreCase);
            // "owner" needs exactly one path argument and every other operation needs none:
            // ["owner", "C:\x"] passes, but ["path", "C:\x"] is rejected. Names match
            // case-insensitively.
            if (args.Length != (owner ? 2 : 1) || !Array.Exists(new[] { "owner", "path", "paths", "descriptor", "create", "directory", "protect-file", "verify-file" }, operation => string.Equals(operation, args[0], StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("Invalid Windows security operation");
            Console.Write(owner ? Json(FsSafeWindowsOwnerQuery.Execute(args[1])) :
                (string.Equals(args[0], "paths", StringComparison.OrdinalIgnoreCase) ? Paths() :
                    Json(FsSafeWindowsBridge.Execute(args[0], Environment.GetEnvironmentVariable("FS_SAFE_WINDOWS_SECURITY_PATH")))));
            return 0;
        }
        catch (Exception error)
        {
            // Writing to standard error can itself fail; that failure is swallowed so the exit
            // code is still 1.
            try { Console.Error.Write(error.GetType().Name + ": " + error.Message); }
            catch (Exception) { }
            return 1;
        }
    }

    /// <summary>
    /// Common failure shape, with "ok" false and a short code and message; Paths relies on the "ok"
    /// key to detect failure.
    /// </summary>
    internal static Dictionary<string, object> Failure(string code, string message)
    {
        return new Dictionary<string, object> { { "ok", false }, { "code", code }, { "message", message } };
    }

    static string Paths()
    {
        List<string> paths;
        try
        {
            using (Stream standardInput = Console.OpenStandardInput())
            using (MemoryStream captured = new MemoryStream())
            {
                byte[] buffer = new byte[8192];
                int count;
                while ((count = standardInput.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked before writing, so captured input never exceeds Limit: with 16777210
                    // bytes held, a further 8-byte read is rejected.
                    if (captured.Length + count > Limit) throw new FormatException("Windows security path batch exceeds the input budget");
                    captured.Write(buffer, 0, count);
                }
                // Decoding and parse errors land in the catch below and become one generic EINVAL
                // document.
                paths = ParsePaths(Utf8.GetString(captured.ToArray()));
            }
        }
        catch (Exception)
        {
            return Json(Failure("EINVAL", "Invalid Windows security path batch"));
        }

        const string prefix = "{\"ok\":true,\"result\":[";
        const string suffix = "]}";
        StringBuilder result = new StringBuilder(prefix);
        // Running UTF-8 byte count of the final output, with prefix and suffix reserved up front
        // so the final Append cannot exceed Limit.
        int size = Utf8.GetByteCount(prefix) + Utf8.GetByteCount(suffix);
        string separator = "";
        foreach (string path in paths)
        {
            Dictionary<string, object> one;
            // A throw from the bridge, or a result that is not a Dictionary (the cast throws),
            // becomes an EINVAL failure.
            try { one = (Dictionary<string, object>)FsSafeWindowsBridge.Execute("path", path); }
            catch (Exception) { one = Failure("EINVAL", "Invalid Windows security path batch"); }
            // The first failing path ends the batch; results gathered so far are discarded and
            // only that failure document is returned.
            if (!(bool)one["ok"]) return Json(one);
            string item = Json(new Dictionary<string, object> { { "path", path }, { "security", one["result"] } });
            // separator.Length equals its byte count because "," is one UTF-8 byte.
            int next = size + separator.Length + Utf8.GetByteCount(item);
            if (next > Limit) return Json(Failure("too-large", "Windows security batch exceeded its output budget"));
            result.Append(separator).Append(item);
            size = next;
            separator = ",";
        }
        return result.Append(suffix).ToString();
    }

    /// <summary>
    /// Accepts only a JSON array of strings with optional whitespace: ` ["a", "b"] ` yields a and
    /// b, and "[]" yields an empty list. Empty strings, NUL characters, other value types and
    /// trailing text all throw FormatException.
    /// </summary>
    static List<string> ParsePaths(string input)
    {
        int at = 0;
        List<string> result = new List<string>();
        Space(input, ref at);
        Take(input, ref at, '[');
        Space(input, ref at);
        if (at < input.Length && input[at] == ']') { at++; }
        else
        {
            while (true)
            {
                string path = String(input, ref at);
                if (path.Length == 0 || path.IndexOf('\0') >= 0) throw new FormatException();
                result.Add(path);
                Space(input, ref at);
                if (at < input.Length && input[at] == ']') { at++; break; }
                Take(input, ref at, ',');
                Space(input, ref at);
            }
        }
        Space(input, ref at);
        if (at != input.Length) throw new FormatException();
        return result;
    }

    static void Space(string input, ref int at)
    {
        while (at < input.Length && (input[at] == ' ' || input[at] == '\t' || input[at] == '\r' || input[at] == '\n')) at += 1;
    }

    static void Take(string input, ref int at, char expected)
    {
        // The index advances even on a mismatch, but the throw abandons the whole parse.
        if (at >= input.Length || input[at++] != expected) throw new FormatException();
    }

    static string String(string input, ref int at)
    {
        Take(input, ref at, '"');
        StringBuilder result = new StringBuilder();
        while (at < input.Length)
        {
            char value = input[at++];
            if (value == '"') return result.ToString();
            // Raw control characters must be escaped in JSON strings, so they are rejected.
            if (value < ' ') throw new FormatException();
            if (value == '\\')
            {
                if (at >= input.Length) throw new FormatException();
                value = input[at++];
                switch (value)
                {
                    case '"': case '\\': case '/': break;
                    case 'b': value = '\b'; break;
                    case 'f': value = '\f'; break;
                    case 'n': value = '\n'; break;
                    case 'r': value = '\r'; break;
                    case 't': value = '\t'; break;
                    case 'u':
                        if (at + 4 > input.Length) throw new FormatException();
                        // Four hex digits become one UTF-16 code unit; a surrogate pair arrives as
                        // two escapes and is rebuilt by appending both units. Non-hex digits make
                        // ushort.Parse throw.
                        value = (char)ushort.Parse(input.Substring(at, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                        at += 4;
                        break;
                    default: throw new FormatException();
                }
            }
            result.Append(value);
        }
        // Reached only when input ends before the closing quote.
        throw new FormatException();
    }

    static string Json(object value)
    {
        StringBuilder builder = new StringBuilder();
        Emit(builder, value);
        return builder.ToString();
    }

    /// <summary>
    /// Order of checks matters: string implements IEnumerable and must be caught first, and
    /// IDictionary must precede IEnumerable or maps would be written as arrays.
    /// </summary>
    static void Emit(StringBuilder output, object value)
    {
        if (value == null) { output.Append("null"); return; }
        if (value is string) { Quote(output, (string)value); return; }
        if (value is bool) { output.Append((bool)value ? "true" : "false"); return; }
        if (value is IDictionary)
        {
            output.Append('{');
            string separator = "";
            foreach (DictionaryEntry entry in (IDictionary)value)
            {
                output.Append(separator);
                // Keys must be strings; any other key type makes the cast throw.
                Quote(output, (string)entry.Key);
                output.Append(':');
                Emit(output, entry.Value);
                separator = ",";
            }
            output.Append('}');
            return;
        }
        if (value is IEnumerable)
        {
            output.Append('[');
            string separator = "";
            foreach (object item in (IEnumerable)value)
            {
                output.Append(separator);
                Emit(output, item);
                separator = ",";
            }
            output.Append(']');
            return;
        }
        // Only integer types are written; floating-point and other types fall through to the
        // exception.
        if (value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint || value is long || value is ulong)
        {
            output.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
            return;
        }
        throw new InvalidOperationException("Unsupported Windows security JSON value");
    }

    static void Quote(StringBuilder output, string value)
    {
        output.Append('"');
        for (int at = 0; at < value.Length; at += 1)
        {
            char character = value[at];
            switch (character)
            {
                case '"': output.Append("\\\""); break;
                case '\\': output.Append("\\\\"); break;
                case '\b': output.Append("\\b"); break;
                case '\f': output.Append("\\f"); break;
                case '\n': output.Append("\\n"); break;
                case '\r': output.Append("\\r"); break;
                case '\t': output.Append("\\t"); break;
                default:
                    if (character < ' ' || (char.IsSurrogate(character) && (!char.IsHighSurrogate(character) || at + 1 >= value.Length || !char.IsLowSurrogate(value[at + 1]))))
                        output.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                    else
                    {
                        output.Append(character);
                        // Also consumes the low surrogate that was checked above, so the loop
                        // skips it.
                        if (char.IsHighSurrogate(character)) output.Append(value[at += 1]);
                    }
                    break;
            }
        }
        output.Append('"');
    }
}

/// <summary>Owner and DACL query for a single filesystem path.</summary>
public static class FsSafeWindowsOwnerQuery
{
    /// <summary>Return complete access-control evidence for a path and its share or drive.</summary>
    public static object Execute(string path)
    {
        AccessControlSections sections = AccessControlSections.Access | AccessControlSections.Owner;
        // The owner and access sections are read from the directory when the path is an existing
        // directory, and otherwise from the file.
        ObjectSecurity security = Directory.Exists(path) ? Directory.GetAccessControl(path, sections) : File.GetAccessControl(path, sections);
        string owner = security.GetOwner(typeof(SecurityIdentifier)).Value;
        FsSafeWindowsBridge.PrivateIdentity privateIdentity = new FsSafeWindowsBridge.PrivateIdentity();
        string current = privateIdentity.User.Value;
        // Recognises extended drive paths: for "\\?\C:\dir" the root becomes "C:\" so that
        // DriveInfo gets a plain drive root.
        bool extended = path.Length >= 7 && path.StartsWith("\\\\?\\") && char.IsLetter(path[4]) && path[5] == ':' && path[6] == '\\';
        string root = extended ? path.Substring(4, 3) : Path.GetPathRoot(path);
        // A UNC path counts as remote by itself; a drive path is remote only when its drive type
        // is Network.
        bool remote = (path.StartsWith("\\\\") && !extended) || new DriveInfo(root).DriveType == DriveType.Network;
        // Re-parsing the binary descriptor lets the DACL be walked as raw ACEs of any type.
        RawSecurityDescriptor descriptor = new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0);
        RawAcl dacl = descriptor.DiscretionaryAcl;
        bool complete = true;
        List<object> aces = new List<object>();
        if (dacl != null)
        {
            foreach (GenericAce abstractAce in dacl)
            {
                CommonAce ace = abstractAce as CommonAce;
                AceType aceType = abstractAce.AceType;
                // Only plain allow and deny ACEs are reported; object, callback or other ACEs are
                // skipped and mark the list incomplete, so callers cannot treat a partial list as
                // full.
                if (ace == null || ace.IsCallback || (aceType != AceType.AccessAllowed && aceType != AceType.AccessDenied))
                {
                    complete = false;
                    continue;
                }
                // AccessMask is an int, and masking with uint.MaxValue widens it to an unsigned
                // value: int -2147483648 (bit 31 set) is reported as 2147483648.
                aces.Add(new Dictionary<string, object> { { "sid", ace.SecurityIdentifier.Value }, { "mask", ace.AccessMask & uint.MaxValue }, { "deny", aceType == AceType.AccessDenied }, { "inheritOnly", (abstractAce.AceFlags & AceFlags.InheritOnly) != 0 } });
            }
        }
        // daclPresent false means the descriptor had no DACL at all, which is distinct from an
        // empty ACE list.
        return new Dictionary<string, object> { { "ownerSid", owner }, { "currentUserSid", current }, { "remote", remote }, { "currentAppContainerSid", privateIdentity.AppContainer == null ? null : privateIdentity.AppContainer.Value }, { "complete", complete }, { "daclPresent", dacl != null }, { "aces", aces } };
    }
}
