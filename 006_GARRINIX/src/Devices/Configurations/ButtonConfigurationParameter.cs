/*
 * Describes a button-type configuration entry that holds one or more labelled asynchronous actions
 * to run against an IGnssReceiver, along with confirmation texts and a toggle flag. The label can
 * change after creation, and listeners learn of each change through LabelChanged. The action list
 * is filled in a constructor and exposed live through Actions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GARRINIX.Devices.Configurations
{
    public class ButtonConfigurationParameter : ConfigurationParameter
    {
        /// <summary>
        /// Pairs a receiver operation with its own caption; as a struct it is copied by value when
        /// read from Actions.
        /// </summary>
        public struct ButtonAction
        {
            public Func<IGnssReceiver, Task> Action { get; set; }
            public string Label { get; set; }
        }

        private string _label;
        private readonly List<ButtonAction> _actions = new List<ButtonAction>();
        public IList<ButtonAction> Actions => _actions;
        public string ConfirmMessageText { get; set; }
        public string ConfirmMessageCaption { get; set; }
        public bool IsChecked { get; set; }

        /// <summary>
        /// The signature requires at least one action; any extra actions are appended after it in
        /// the given order, so the first argument becomes Actions[0].
        /// </summary>
        public ButtonConfigurationParameter(string label, ButtonAction action, params ButtonAction[] actions) : base(ConfigurationParameterType.Button)
        {
            Label = label;
            _actions.Add(action);
            _actions.AddRange(actions);
        }

        public ButtonConfigurationParameter(string label, ButtonAction action, bool isToggle) : base(ConfigurationParameterType.Button)
        {
            Label = label;
            _actions.Add(action);
            IsToggle = isToggle;
        }

        public string Label
        {
            get { return _label; }
            set
            {
                // LabelChanged fires only when the text actually differs, so re-assigning the same
                // label raises nothing.
                if (_label != value)
                {
                    _label = value;
                    RaiseLabelChanged();
                }
            }
        }

        public event EventHandler LabelChanged;

        protected virtual void RaiseLabelChanged()
        {
            EventHandler handler = LabelChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public bool IsToggle { get; }

        /// <summary>
        /// Shorthand for building a ButtonAction to pass to the constructors.
        /// </summary>
        public static ButtonAction New(Func<IGnssReceiver, Task> action, string label)
        {
            return new ButtonAction
            { Action = action, Label = label};
        }
    }
}
