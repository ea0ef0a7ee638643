/*
 * Collects terminal output from a TerminalDisplayConfigurationParameter into a bounded, bindable
 * list. Each change event from the parameter appends the current text as a new entry and drops the
 * oldest when the list is full. There is nothing to edit: HasChanges and IsValid are fixed
 * get-only values, and commit, refresh and undo do nothing. Dispose detaches the event handler.
 */
using System;
using System.Collections.ObjectModel;

namespace Galsanex.ViewModel.Configuration.Parameters
{
    public class TerminalDisplayParameterViewModel : ReceiverConfigurationParameterViewModel<TerminalDisplayConfigurationParameter>
    {
        /// <summary>
        /// The list only ever grows by appending at the end and shrinks by removing from the front.
        /// </summary>
        public ObservableCollection<ConsoleTextBoxDataWrapper> ItemsSource { get; } = [];
        
        public TerminalDisplayParameterViewModel(TerminalDisplayConfigurationParameter parameter) : base(
            parameter)
        {
            Parameter.TerminalDisplayTextChanged += ParameterOnTerminalDisplayTextChanged;
        }

        private void ParameterOnTerminalDisplayTextChanged(object? sender, EventArgs e)
        {
            // Removal happens only when Count exceeds 100 before the add, so the list levels off
            // at 101 entries: 101 becomes 100, then 101 again.
            if(ItemsSource.Count > 100)
                ItemsSource.RemoveAt(0);
            
            // Each event adds the text as it stands when the handler runs.
            ItemsSource.Add(new ConsoleTextBoxDataWrapper(Parameter.TerminalDisplayText!));
        }

        /// <inheritdoc />
        public override bool HasChanges { get; }

        /// <inheritdoc />
        public override bool IsValid { get; }

        /// <inheritdoc />
        public override void CommitChanges(bool updateOriginal = true)
        {
        }

        /// <inheritdoc />
        public override void Refresh()
        {
        }

        /// <inheritdoc />
        public override void Undo()
        {
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The handler is removed after base disposal whatever the value of disposing.
            Parameter.TerminalDisplayTextChanged -= ParameterOnTerminalDisplayTextChanged;
        }
        
    }

    /// <summary>
    /// Wraps a line so that the list holds one object per entry; ToString returns the text for
    /// display.
    /// </summary>
    public class ConsoleTextBoxDataWrapper(string data)
    {
        public string Data { get; set; } = data;

        /// <inheritdoc />
        public override string ToString()
        {
            return Data;
        }
    }
}
