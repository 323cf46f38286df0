/*
 * Describes one choice of a list parameter: a display name plus a value held either as an int or
 * as a string. A list parameter matches its current text against these values to pick the option
 * shown.
 */
namespace CfpLibrary.Parameters
{
    public class ParameterOption
    {
        private readonly string? _stringValue;
        private readonly int? _intValue;

        public string Name { get; }

        /// <summary>
        /// Int-backed options give their number as text, for example 100 becomes "100".
        /// </summary>
        public string ParameterValue => _stringValue ?? (_intValue ?? 0).ToString();

        public ParameterOption(int value, string name)
        {
            _intValue = value;
            Name = name;
        }

        public ParameterOption(string value, string name)
        {
            _stringValue = value;
            Name = name;
        }

        public ParameterOption(string nameValue)
        {
            _stringValue = nameValue;
            Name = nameValue;
        }

        /// <summary>
        /// Int options compare against the parameter's truncated IntValue; string options compare
        /// the text, ignoring case.
        /// </summary>
        public bool IsEqual(CfpParameter parameter)
        {
            if (_intValue.HasValue)
            {
                return _intValue.GetValueOrDefault(0) == parameter.IntValue;
            }
            return _stringValue?.Equals(parameter.StringValue, StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// Text that is not an integer parses as 0, so it matches an option whose value is 0.
        /// </summary>
        public bool IsEqual(string potentialValue)
        {
            if (_intValue.HasValue)
            {
                _ = int.TryParse(potentialValue, out var intValue);
                return _intValue.GetValueOrDefault(0) == intValue;
            }
            return potentialValue.Equals(_stringValue, StringComparison.OrdinalIgnoreCase);
        }
    }
}
