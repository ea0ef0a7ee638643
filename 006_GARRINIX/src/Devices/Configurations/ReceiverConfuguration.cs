using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Configurations
{
    /// <summary>
    /// Base for a group of receiver settings. Two instances are equal only when they have the same
    /// runtime type and the same Key.
    /// </summary>
    public abstract class ReceiverConfiguration
    {
        private bool _isEnabled;

        protected ReceiverConfiguration(int key) : this(key, (ReceiverCommand[])null)
        {
        }

        protected ReceiverConfiguration(ConfigurationType type) : this((int)type)
        {
        }

        protected ReceiverConfiguration(int key, params ReceiverCommand[] commands) : this(key, null, commands)
        {
        }

        protected ReceiverConfiguration(int key, IList<ConfigurationParameter> parameters,
            params ReceiverCommand[] commands)
        {
            Key = key;
            // The given array is copied into a new list. A null array becomes an empty list, so
            // Commands is never null after construction.
            Commands = new List<ReceiverCommand>(commands ?? Array.Empty<ReceiverCommand>());
            // The field starts false, so this raises IsEnabledChanged once. No outside handler can
            // be attached yet at this point.
            IsEnabled = true;
            Parameters = parameters ?? new List<ConfigurationParameter>();
        }

        /// <summary>   Gets the key.</summary>
        ///
        /// <value>
        /// A value indicating what Key this is.
        /// </value>
        public int Key { get; }

        /// <summary>   Gets the display name.</summary>
        ///
        /// <value>
        /// The name of the display.
        /// </value>
        public string DisplayName { get; set; }

        /// <summary>   Gets the description.</summary>
        ///
        /// <value>
        /// The description.
        /// </value>
        public string Description { get; set; }

        /// <summary>   Gets the parameters.</summary>
        ///
        /// <value>
        /// The parameters.
        /// </value>
        public IList<ConfigurationParameter> Parameters { get; }

        /// <summary>   Gets the commands.</summary>
        ///
        /// <value>
        /// The commands.
        /// </value>
        public IList<ReceiverCommand> Commands { get; }

        /// <summary>   Gets or sets a value indicating whether this instance is enabled.</summary>
        ///
        /// <value>
        /// True if this instance is enabled, false if not.
        /// </value>
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                bool oldValue = _isEnabled;
                _isEnabled = value;

                // Only a real change raises the event. Assigning the current value again is
                // silent.
                if (oldValue != _isEnabled)
                {
                    RaiseIsEnabledChanged();
                }
            }
        }

        public event EventHandler IsEnabledChanged;

        public event EventHandler<HasChangesArgs> HasChangesChanged;

        public event EventHandler TriggerRefresh;

        /// <summary>
        /// Sends the commands in list order, one at a time, awaiting each one. A failing command
        /// does not stop the rest from being sent; the failures are thrown together at the end.
        /// </summary>
        public virtual async Task Save(IGnssReceiver receiver)
        {
            if (Commands == null)
            {
                return;
            }

            var exceptions = new List<Exception>();
            foreach (ReceiverCommand command in Commands)
            {
                try
                {
                    DeviceCommandResult result = await receiver.SendCommand(command).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    exceptions.Add(e);
                }
            }

            if (exceptions.Count > 0)
            {
                throw new AggregateException("One or more commands failed to save", exceptions);
            }
        }

        public abstract Task Refresh(IGnssReceiver receiver);

        protected bool Equals(ReceiverConfiguration other)
        {
            return Key == other.Key;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The type check keeps two different subclasses that share a Key from comparing equal.
            if (obj.GetType() != GetType()) return false;
            return Equals((ReceiverConfiguration)obj);
        }

        public override int GetHashCode()
        {
            // The key itself is the hash, which stays consistent with Equals.
            return Key;
        }

        public override string ToString()
        {
            return $"Key: {Key}, Type: {GetType().Name}";
        }

        protected virtual void RaiseIsEnabledChanged()
        {
            EventHandler handler = IsEnabledChanged;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public virtual void RaiseHasChangesChanged(bool hasChanges)
        {
            HasChangesChanged?.Invoke(this, new HasChangesArgs(hasChanges));
        }

        public virtual void RaiseTriggerRefresh()
        {
            TriggerRefresh?.Invoke(this, EventArgs.Empty);
        }
    }

    public class HasChangesArgs : EventArgs
    {
        public bool HasChanges { get; }

        public HasChangesArgs(bool hasChanges)
        {
            HasChanges = hasChanges;
        }
    }
}
