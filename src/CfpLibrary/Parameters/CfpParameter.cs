/*
 * Holds one device setting or reading as text plus a parsed number, with flags that say whether it
 * must be loaded from the device, saved to it, or whether the user must be asked who owns it.
 * Local edits go through SetValue, which marks the value for saving and copies it to any slave
 * parameters. The polling path uses LoadValue, which yields to unsaved edits. RequireValue weighs
 * a required value against the current one using the ownership state and a ten-second holdoff.
 * List parameters resolve their current choice by matching ParameterOption values, and
 * OwnedParameter prefixes a tag with its owner's name for persistence.
 */
using Serilog;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace CfpLibrary.Parameters
{
    public class CfpParameter
    {
        /// <summary>
        /// Parsed from every string that is set, whatever the Type; a value that does not parse
        /// leaves this at 0.
        /// </summary>
        private double _numericValue;
        private string _stringValue = "";
        /// <summary>
        /// Starts with LoadRequired, so a new parameter reports NeedsLoading until its first
        /// successful LoadValue.
        /// </summary>
        private ParameterControlFlags _flags = ParameterControlFlags.LoadRequired;
        /// <summary>
        /// RequireValue ignores any mismatch until this moment; it is set ten seconds ahead after
        /// each RequireValue that applies a value.
        /// </summary>
        private DateTime _requireHoldoffExpiresAt;
        private ParameterOwnership _ownership;
        /// <summary>
        /// Stays null until the first AddSlave, so parameters without slaves allocate no list.
        /// </summary>
        private IList<CfpParameter>? _slaveParameters;

        public string Tag { get; }

        public ParameterPage Page { get; }

        public string Label { get; }

        public DorrivioParameterGroup Group { get; }

        public ParameterType Type { get; }

        /// <summary>
        /// Empty for the non-list constructors; list constructors and ReplaceOptionsList set it.
        /// </summary>
        public IReadOnlyList<ParameterOption> Options { get; private set; } = Array.Empty<ParameterOption>();

        /// <summary>
        /// The parameter is write-only, so contents are not cached to save, and never rendered for editing
        /// Appropriate for passwords
        /// </summary>
        public bool WriteOnly { get; init; }

        public bool ReadOnly { get; init; }

        /// <summary>
        /// When this parameter is changed via require, mirror the change to these ones.
        ///
        /// Example: MER Threshold on a unit with two channels - changing one should change both.
        /// </summary>
        private IEnumerable<CfpParameter> SlaveParameters => _slaveParameters ?? Array.Empty<CfpParameter>();

        public string MashModule { get; } = "";
        public string MashPath { get; } = "";
        public bool RenderAsHtml { get; init; }

        /// <summary>
        /// Both option-taking constructors force Type to List, so the current value is shown and
        /// compared through Options.
        /// </summary>
        public CfpParameter(string tag, ParameterPage page, string label, DorrivioParameterGroup group, params IReadOnlyList<ParameterOption> options)
        {
            Tag = tag;
            Page = page;
            Label = label;
            Group = group;
            Options = options;
            Type = ParameterType.List;
        }
        public CfpParameter(string tag, string mashModule, string mashPath, ParameterPage page, string label, DorrivioParameterGroup group, params IReadOnlyList<ParameterOption> options)
        {
            Tag = tag;
            MashModule = mashModule;
            MashPath = mashPath;
            Page = page;
            Label = label;
            Group = group;
            Options = options;
            Type = ParameterType.List;
        }

        /// <summary>
        /// True only when a non-empty MashModule was passed, which only the constructors taking
        /// mashModule and mashPath can do.
        /// </summary>
        public bool IsMashParameter => !string.IsNullOrEmpty(MashModule);

        public bool ForceDecimalFraction { get; init; }

        /// <summary>
        /// Constructors taking a ParameterType leave Options empty, and Group defaults to Global
        /// when omitted.
        /// </summary>
        public CfpParameter(string tag, ParameterPage page, string label, ParameterType type, DorrivioParameterGroup group = DorrivioParameterGroup.Global)
        {
            Tag = tag;
            Page = page;
            Label = label;
            Group = group;
            Type = type;
        }
        public CfpParameter(string tag, string mashModule, string mashPath, ParameterPage page, string label, ParameterType type, DorrivioParameterGroup group = DorrivioParameterGroup.Global)
        {
            Tag = tag;
            MashModule = mashModule;
            MashPath = mashPath;
            Page = page;
            Label = label;
            Group = group;
            Type = type;
        }

        public bool Disabled { get; set; }

        public bool Hidden { get; set; }

        public IParameterPostEditAction? PostEditAction { get; set; }

        public IParameterPostReadAction? PostReadAction { get; set; }

        public Action<CfpParameter>? PostChangeAction { get; init; }

        /// <summary>
        /// Stores the text and its numeric form together, so StringValue, IntValue and FloatValue
        /// stay consistent. PostChangeAction runs only when the text actually differs, so setting
        /// the same value twice fires it once.
        /// </summary>
        private void SetValueInternal(string newValue)
        {
            ArgumentNullException.ThrowIfNull(newValue);
            var changed = _stringValue != newValue;
            _stringValue = newValue;
            _ = double.TryParse(newValue, out _numericValue);

            if (changed)
            {
                PostChangeAction?.Invoke(this);
            }

        }

        /// <summary>
        /// Marks the value for saving and then pushes the same text to each slave through its own
        /// SetValue, so slaves are also marked for saving and pass the value on to their own
        /// slaves.
        /// </summary>
        public void SetValue(string newValue)
        {
            SetValueInternal(newValue);
            _flags |= ParameterControlFlags.SaveRequired;

            foreach (var slave in SlaveParameters)
            {
                slave.SetValue(newValue);
            }
        }

        public void ClearSaveFlag()
        {
            _flags &= ~ParameterControlFlags.SaveRequired;
        }

        /// <summary>
        /// Placeholder parameters from NullParameter carry the Invalid group, so requiring a value
        /// on an unknown tag throws instead of being silently dropped.
        /// </summary>
        public void RequireValue(string newValue)
        {
            if (Group == DorrivioParameterGroup.Invalid)
            {
                throw new ApplicationException($"Attempt to require a value ({newValue}) on a parameter ({Tag}) which couldn't be found");
            }

            if (ValueHasChanged(newValue))
            {
                Log.Information("Parameter {Tag} contains {Value} but requires {NewValue} (ownership {Ownership})", Tag, _stringValue, newValue, _ownership);
                // Within ten seconds of a value being applied here, mismatches are ignored so the
                // module has time to reprocess before it is compared again.
                if (DateTime.UtcNow <= _requireHoldoffExpiresAt)
                {
                    // Do nothing.
                }
                else
                {
                    switch (_ownership)
                    {
                        // The query flag stays raised until SetOwnedByCfp or SetOwnedBySubSystem
                        // clears it.
                        case ParameterOwnership.QueryOwnership:
                            // Ask the user what they want to do
                            _flags |= ParameterControlFlags.RaiseOwnershipQuery;
                            break;
                        // First mismatch: apply the required value without asking, then switch to
                        // QueryOwnership so a later mismatch after the holdoff asks the user.
                        case ParameterOwnership.InitialSet:
                            // This is the first time we've tried to set it...
                            SetValue(newValue);
                            _requireHoldoffExpiresAt = DateTime.UtcNow.AddSeconds(10);
                            _ownership = ParameterOwnership.QueryOwnership;
                            break;
                        // Reached after SetOwnedByCfp. The value is applied, and the state drops
                        // back to QueryOwnership, so the user is asked again after the holdoff.
                        case ParameterOwnership.CfpIsMaster:

                            Log.Information("{Tag}: Changing {From} to {To}", Tag, _stringValue, newValue);
                            SetValue(newValue);

                            // After having set it, we leave this alone for a generous period to allow the module to reprocess.
                            // But after the period has elapsed, we query again because the user may have chosen to return the module to its
                            // original value.
                            _requireHoldoffExpiresAt = DateTime.UtcNow.AddSeconds(10);
                            _ownership = ParameterOwnership.QueryOwnership;
                            break;
                        // The remote side owns the value, so mismatches are logged above but never
                        // applied.
                        case ParameterOwnership.RemoteSubsystemIsMaster:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The comparison depends on Type. For Float with current 2400.0 and required "2400.0005",
        /// the difference 0.0005 is not above 0.001, so nothing counts as changed. For List, the
        /// choice is compared rather than the text, so "OFF" against a current "Off" string option
        /// is no change. Any other Type never reports a change.
        /// </summary>
        private bool ValueHasChanged(string newValue)
        {
            _ = double.TryParse(newValue, out var newNumber);
            return Type switch
            {
                ParameterType.List => CurrentOption != FindOption(newValue),
                ParameterType.Float or ParameterType.Integer => Math.Abs(newNumber - _numericValue) > 0.001,
                ParameterType.String or ParameterType.Hex or ParameterType.IPAddress => newValue != _stringValue,
                _ => false
            };
        }

        /// <summary>
        /// Polling path: skipped while a save is pending so an unsent edit isn't lost; it clears only
        /// the load flag and does not touch slaves.
        /// </summary>
        public void LoadValue(string value)
        {
            if (NeedsSaving)
            {
                // Short circuit the polling loop from overwriting parameters with new values
                Log.Warning("{Tag}: Writing {NewValue} over {OldValue} while NeedsSaving is true", Tag, value, _stringValue);
                return;
            }
            SetValueInternal(value);
            _flags &= ~ParameterControlFlags.LoadRequired;
        }

        public string StringValue => _stringValue;
        /// <summary>
        /// Gives IPAddress.Any when the Type is not IPAddress or the stored text does not parse.
        /// </summary>
        public IPAddress IpAddressValue => Type == ParameterType.IPAddress && IPAddress.TryParse(_stringValue, out var parsed) ? parsed : IPAddress.Any;

        public string DisplayValue
        {
            get
            {
                if (WriteOnly)
                {
                    // Setup parameters written from static values should render blank
                    return "";
                }
                // Integer values are truncated by the cast, so a stored 3.9 displays as "3". A
                // list value with no matching option displays as "Unk " followed by the raw text.
                return Type switch
                {
                    ParameterType.String or ParameterType.Hex or ParameterType.IPAddress => _stringValue,
                    ParameterType.Integer => ((int)_numericValue).ToString(),
                    ParameterType.Float => _numericValue.ToString(),
                    ParameterType.List => CurrentOption?.Name ?? "Unk " + _stringValue,
                    _ => "??"
                };
            }
        }
        /// <summary>
        /// With ForceDecimalFraction on a Float, 2400 is sent as "2400.0" and 2400.125 as
        /// "2400.125", with at most seven fractional digits. In every other case the stored text is
        /// sent as it is.
        /// </summary>
        public string TransmitValue
        {
            get
            {
                // Special case - if the parameter is traditionally fractional in nature we send the value
                // as a fraction and not a floating point number to avoid losing precision or sending unnecessary
                // accuracy
                return ForceDecimalFraction && Type == ParameterType.Float ? _numericValue.ToString("0.0######") : _stringValue;
            }
        }

        public bool NeedsLoading => (_flags & ParameterControlFlags.LoadRequired) != 0;
        public bool NeedsSaving => (_flags & ParameterControlFlags.SaveRequired) != 0;
        public bool RaiseOwnershipQuery => (_flags & ParameterControlFlags.RaiseOwnershipQuery) != 0;
        /// <summary>
        /// Takes the first option whose IsEqual matches this parameter, so with duplicate option
        /// values the earlier entry wins. Null means no option matches.
        /// </summary>
        public ParameterOption? CurrentOption => Options.FirstOrDefault(op => op.IsEqual(this));

        private ParameterOption? FindOption(string potentialValue)
        {
            return Options.FirstOrDefault(op => op.IsEqual(potentialValue));
        }

        /// <summary>
        /// Builds a fresh placeholder in the Invalid group. RequireValue throws on it, and
        /// DisplayValue shows its string value.
        /// </summary>
        public static CfpParameter NullParameter(string name)
        {
            return new CfpParameter(name, ParameterPage.General, "Unknown", ParameterType.String, DorrivioParameterGroup.Invalid);
        }

        public int IntValue => (int)_numericValue;

        public double FloatValue => _numericValue;

        /// <summary>
        /// Sets only the text. No flag changes and PostChangeAction is not invoked, so the
        /// parameter still reports NeedsLoading.
        /// </summary>
        public string InitialValue
        {
            init { _stringValue = value; }
        }

        /// <summary>
        /// The next RequireValue mismatch after the holdoff applies the required value.
        /// </summary>
        public void SetOwnedByCfp()
        {
            // Clearing the ownership query marks the cfp as master
            _flags &= ~ParameterControlFlags.RaiseOwnershipQuery;
            _ownership = ParameterOwnership.CfpIsMaster;
        }

        /// <summary>
        /// Afterwards RequireValue never applies required values to this parameter.
        /// </summary>
        public void SetOwnedBySubSystem()
        {
            _flags &= ~ParameterControlFlags.RaiseOwnershipQuery;
            _ownership = ParameterOwnership.RemoteSubsystemIsMaster;
        }

        /// <summary>
        /// Sets the flag that LoadValue clears, so NeedsLoading turns true until the next accepted
        /// load.
        /// </summary>
        public void RequestReload()
        {
            _flags |= ParameterControlFlags.LoadRequired;
        }

        /// <summary>
        /// Replacing the list can invalidate the current value, so it is checked against the new
        /// options at once.
        /// </summary>
        public void ReplaceOptionsList(IReadOnlyList<ParameterOption> newOptions)
        {
            Options = newOptions;
            EnsureOptionIsValid();
        }

        private void EnsureOptionIsValid()
        {
            // If the parameter doesn't match an option after we've changed the allowed options
            // then force the value to be the first one so as not to get invalid parameters.
            if (CurrentOption == null)
            {
                var first = Options.FirstOrDefault();
                // An empty option list sets the value to "". Either way SetValue marks the
                // parameter for saving.
                SetValue(first?.ParameterValue ?? "");
            }
        }

        /// <summary>
        /// Valid indices run from 0 to Count - 1. The option's value goes through SetValue, so
        /// slaves and the save flag follow.
        /// </summary>
        public void SetOption(int optionIndex)
        {
            if (optionIndex < 0 || optionIndex >= Options.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(optionIndex), $"Option index is out of range (must be 0 - {Options.Count}");
            }
            SetValue(Options[optionIndex].ParameterValue);
        }

        /// <summary>
        /// Unlike SetValue, slaves here go through RequireValue, so each one applies the master's
        /// text according to its own ownership state and holdoff.
        /// </summary>
        public void CheckSlaveParameters()
        {
            foreach (var slave in SlaveParameters)
            {
                slave.RequireValue(StringValue);
            }
        }

        public void AddSlave(CfpParameter slaveParameter)
        {
            // Creates the list lazily on the first slave added. Adding the same slave twice makes
            // it receive each value twice.
            _slaveParameters ??= new List<CfpParameter>();
            _slaveParameters.Add(slaveParameter);
        }
    }

    /// <summary>
    /// Status parameter whose ParameterType comes from T. It is always in the Status group and has
    /// no options.
    /// </summary>
    class CfpStatusParameter<T> : CfpParameter
    {
        public CfpStatusParameter(string tag, ParameterPage page, string label) : base(tag, page, label, MakeType(tag), DorrivioParameterGroup.Status)
        {
        }

        /// <summary>
        /// float and double map to Float, string to String, int to Integer and uint to Hex. Any
        /// other T logs an error and throws, so the constructor fails.
        /// </summary>
        private static ParameterType MakeType(string tag)
        {
            var type = typeof(T);
            if (type == typeof(float) || type == typeof(double))
            {
                return ParameterType.Float;
            }
            else if (type == typeof(string))
            {
                return ParameterType.String;
            }
            else if (type == typeof(int))
            {
                return ParameterType.Integer;
            }
            else if (type == typeof(uint))
            {
                return ParameterType.Hex;
            }
            else
            {
                Log.Error("Parameter {Tag} type cannot be handled {Type}", tag, type);
                throw new ArgumentException();
            }
        }
    }

    /// <summary>
    /// Pairs a parameter with its owner's name so that values from several subsystems can share one
    /// store without tag clashes.
    /// </summary>
    public class OwnedParameter
    {
        public string Owner { get; init; }

        public CfpParameter Parameter { get; init; }

        /// <summary>
        /// For example, owner "rf1" with parameter tag "tfre" gives "rf1.tfre". ParameterStore uses
        /// this form as the key.
        /// </summary>
        public string Tag => Owner + "." + Parameter.Tag;

        public string TransmitValue => Parameter.TransmitValue;

        public void SetValue(string value)
        {
            Parameter.SetValue(value);
        }
    }
}
