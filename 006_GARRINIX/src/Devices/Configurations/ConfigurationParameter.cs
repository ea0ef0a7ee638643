/*
 * Base for every kind of editable configuration entry. It fixes the entry's kind at construction
 * and holds the display name, description, visibility and editability, raising change events for
 * the last two. Subclasses may supply a description lazily through OnGetDescription, extra
 * name/description pairs through GetAdditionalDescriptions, and their own rule in Validate.
 * ButtonPart wraps an optional asynchronous callback.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GARRINIX.Devices.Configurations
{
    public abstract class ConfigurationParameter
    {
        private string _description;
        public List<ButtonPart> ButtonParts = new List<ButtonPart>();
        private bool _isEditable = true;
        private bool _isVisible = true;

        protected ConfigurationParameter(ConfigurationParameterType type)
        {
            Type = type;
        }

        public ConfigurationParameterType Type { get; }

        public string Description
        {
            // A null description is filled from OnGetDescription when read. While that also
            // returns null, every read asks again, and setting null brings the lazy lookup back.
            get { return _description ?? (_description = OnGetDescription()); }
            set { _description = value; }
        }

        public string DisplayName { get; set; }

        public event EventHandler IsVisibleChanged;

        public bool IsEditable
        {
            get { return _isEditable; }
            // Only code in this assembly or a subclass can change editability, and the event fires
            // only on a real change.
            protected internal set
            {
                if (_isEditable != value)
                {
                    _isEditable = value;
                    RaiseIsEditableChanged();
                }
            }
        }

        public virtual List<Tuple<string, string>> GetAdditionalDescriptions()
        {
            return null;
        }

        protected virtual string OnGetDescription()
        {
            return null;
        }

        public event EventHandler IsEditableChanged;

        protected virtual void RaiseIsEditableChanged()
        {
            IsEditableChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool IsVisible
        {
            get => _isVisible;
            // Unlike IsEditable, every assignment raises IsVisibleChanged, even when the value
            // stays the same.
            set
            {
                _isVisible = value;
                RaiseIsVisibleChanged();
            }
        }

        private void RaiseIsVisibleChanged()
        {
            IsVisibleChanged?.Invoke(this, EventArgs.Empty);
        }

        public virtual bool Validate()
        {
            return true;
        }
    }

    public class ButtonPart
    {
        public ButtonPartPurpose Purpose { get; set; }
        public Func<Task> AsyncCommandCallback { get; set; }
        /// <summary>
        /// Completes at once when no callback is set.
        /// </summary>
        public async Task ButtonAsyncCommand()
        {
            if (AsyncCommandCallback != null)
            {
                await AsyncCommandCallback();
            }
        }
    }
}
