using System.Reflection;

using Avalonia.Controls;
using Avalonia.Data;

namespace MeldeTix.UI.Controls
{
    /// <summary>
    /// A titled group of preference rows. The settings page renders the well
    /// and title that this carries.
    /// </summary>
    public class PreferenceGroupItem
    {
        /// <summary>Group name; empty means a well with no heading line.</summary>
        public string Title { get; init; } = "";

        /// <summary>
        /// Null and empty both mean no heading.
        /// </summary>
        public bool HasHeader => !string.IsNullOrEmpty(Title);

        public string Description { get; init; } = "";

        /// <summary>
        /// The rows and nav items, in the order they appear.
        /// </summary>
        public List<object> Items { get; init; } = [];
    }

    /// <summary>
    /// A preference row with a single on/off switch.
    /// </summary>
    public class BoolPreferenceItem
    {
        public bool Value { get; set; }

        public string Title { get; init; } = "";

        public string Description { get; init; } = "";

        internal PropertyInfo Property { get; init; }
    }

    /// <summary>
    /// A preference row with a fixed set of mutually-exclusive choices,
    /// rendered as radio buttons. <see cref="OnChanged"/>, if set, is called
    /// whenever <see cref="SelectedOption"/> is set.
    /// </summary>
    public class EnumPreferenceItem
    {
        private string _selectedOption;

        internal PropertyInfo Property { get; init; }

        /// <summary>
        /// Optional notification after the value has been set — called with
        /// an empty string when the option is null.
        /// </summary>
        internal Action<string> OnChanged { get; init; }

        public string SelectedOption
        {
            get => _selectedOption;
            set
            {
                _selectedOption = value;
                // This fires on every set, including setting the same value again; null is passed
                // as "" while the stored value stays null.
                OnChanged?.Invoke(value ?? "");
            }
        }

        public string Title { get; init; } = "";

        public string Description { get; init; } = "";

        public List<string> Options { get; init; } = [];
    }

    /// <summary>
    /// A preference row with a number up/down — for values where only a few
    /// steps in either direction are sensible (log retention in days, say).
    /// </summary>
    public class IntPreferenceItem
    {
        /// <summary>
        /// The range and step are decimal even for whole-number settings; unless set otherwise,
        /// Value runs from 0 to 100 in steps of 1.
        /// </summary>
        public decimal Value { get; set; }

        public decimal Minimum { get; init; }

        /// <summary>
        /// A row that needs more than 100 must set Maximum; Value itself is not clamped here.
        /// </summary>
        public decimal Maximum { get; init; } = 100;

        public decimal Increment { get; init; } = 1;

        internal PropertyInfo Property { get; init; }

        public string Title { get; init; } = "";

        public string Description { get; init; } = "";
    }
}
