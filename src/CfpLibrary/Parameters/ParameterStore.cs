/*
 * Keeps tag-to-value pairs as "tag,value" text lines, one per line. It works either as an instance
 * bound to a file or through static helpers over a stream. The static Save for owned parameters
 * keys each entry by owner-qualified tag and skips read-only, write-only and empty values. The
 * static Load pushes matching values back through SetValue. Both load paths share TryParseLine,
 * which drops comment lines and lines without a tag before the first comma.
 */
using Serilog;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace CfpLibrary.Parameters
{
    public class ParameterStore
    {
        private readonly string _filename;
        /// <summary>
        /// Loaded pairs. A tag that appears more than once in the file keeps its last value.
        /// </summary>
        private readonly Dictionary<string, string> _store = new();

        public ParameterStore(string filename)
        {
            _filename = filename;
        }

        public string GetValue(string tag, string fallbackValue)
        {
            if (_store.TryGetValue(tag, out var value))
            {
                return value;
            }
            return fallbackValue;
        }

        /// <summary>
        /// This will erase the whole file, despite the name
        /// </summary>
        public void Save()
        {
            Log.Information("#### QRS === ParameterStore::Save to {Filename}", _filename);
            using var stream = new FileStream(_filename, FileMode.Create, FileAccess.Write);
            // FileMode.Create truncates an existing file, so only what is currently in memory
            // survives.
            Save(stream, Array.Empty<string>(), _store);
        }

        public static void Save(Stream stream, IEnumerable<string> header, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            // Writes UTF-8 without a byte-order mark. A buffer size of -1 selects the default
            // size. leaveOpen keeps the caller's stream usable after the writer is disposed.
            using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), -1, leaveOpen: true);
            foreach (var head in header)
            {
                writer.WriteLine(head);
            }
            foreach (var param in parameters)
            {
                writer.WriteLine($"{param.Key},{param.Value}");
            }
        }

        public static void Save(Stream stream, IEnumerable<string> header, IEnumerable<OwnedParameter> parameters)
        {
            // Keys come from OwnedParameter.Tag and values from TransmitValue, so the saved text
            // matches what is sent to the device.
            Save(stream, header, parameters.Where(p => ParameterShouldBeSaved(p.Parameter)).Select(par => KeyValuePair.Create(par.Tag, par.TransmitValue)));
        }

        /// <summary>
        ///  Determines whether a parameter should be preserved in a .ini file - i.e. is it user settable and something that is worth remembering
        /// </summary>
        private static bool ParameterShouldBeSaved(CfpParameter parameter)
        {

            // Ignore if the actual value for the parameter is never read
            if (string.IsNullOrEmpty(parameter.TransmitValue))
            {
                return false;
            }

            if (parameter.ReadOnly || parameter.WriteOnly)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Throws if two owned parameters share a qualified tag, because ToDictionary rejects
        /// duplicate keys. Lines with empty values or unknown tags are skipped. Matches go through
        /// SetValue, so every loaded parameter is left marked for saving.
        /// </summary>
        public static async Task Load(Stream stream, IEnumerable<OwnedParameter> parameters)
        {
            var parameterDict = parameters.ToDictionary(p => p.Tag, p => p);
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);

            while (true)
            {
                var rawLine = await reader.ReadLineAsync();
                if (rawLine == null)
                {
                    break;
                }
                if (TryParseLine(rawLine, out var tag, out var value))
                {
                    if (!string.IsNullOrEmpty(value) && parameterDict.TryGetValue(tag, out var p))
                    {
                        p.SetValue(value);
                    }
                }
            }
        }

        public void Load()
        {
            Log.Information("#### QRS === ParameterStore::Load from {Filename}", _filename);
            // A missing file leaves the store empty, and GetValue then returns the fallbacks.
            if (File.Exists(_filename))
            {
                var lineNumber = 0;
                foreach (var rawLine in File.ReadLines(_filename))
                {
                    lineNumber++;
                    if (TryParseLine(rawLine, out var tag, out var value))
                    {
                        Log.Information("Store: Line {Line} Read {Value} on tag {Tag}", lineNumber, value, tag);
                        _store[tag] = value;
                    }
                }
            }
        }

        private static bool TryParseLine(string rawLine, [NotNullWhen(true)] out string? tag, [NotNullWhen(true)] out string? value)
        {
            // Comment lines start with ";" or "#" after trimming. A blank line has no comma, so it
            // is logged as a bad line.
            var line = rawLine.Trim();
            tag = value = null;
            if (line.StartsWith(";") || line.StartsWith("#"))
            {
                // Comments
                return false;
            }

            var index = line.IndexOf(',');
            // Needs at least one character before the first comma. For example, ",5" is rejected.
            if (index < 1)
            {
                // Invalid
                Log.Error("Store: Bad line: '{Line}'", line);
                return false;
            }
            var valueStart = index + 1;

            tag = line.Substring(0, index);
            // Splits at the first comma only, so "a.tiam,10,1" yields the value "10,1", and "x,"
            // yields an empty value.
            value = valueStart < line.Length ? line.Substring(valueStart) : "";
            return true;
        }

        public void SetValue(string tag, string value)
        {
            _store[tag] = value;
        }
    }
}
