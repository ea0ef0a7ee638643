/*
 * A named node in the configuration tree that holds child groups, the configurations placed in it,
 * and a sort order for display. Identity is the GroupKey alone, so two groups with the same key
 * are equal and hash alike whatever their names or contents.
 */
using System.Collections.Generic;

namespace GARRINIX.Devices.Configurations
{
    public class ConfigurationGroup
    {
        /// <summary>
        /// Only code in this assembly or a subclass creates groups; ConfigurationContainer does so
        /// while registering.
        /// </summary>
        protected internal ConfigurationGroup(int key, string displayName, int sortOrder)
        {
            GroupKey = key;
            DisplayName = displayName;
            SortOrder = sortOrder;
            Children = new List<ConfigurationGroup>();
            Configurations = new List<ReceiverConfiguration>();
        }

        public string DisplayName { get; set; }

        public int GroupKey { get; }
        public IList<ConfigurationGroup> Children { get; }
        public IList<ReceiverConfiguration> Configurations { get; }

        public int SortOrder
        {
            get;
            protected internal set;
        }

        protected bool Equals(ConfigurationGroup other)
        {
            return GroupKey == other.GroupKey;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // The types must match exactly, so a subclass instance never equals a plain
            // ConfigurationGroup with the same key.
            if (obj.GetType() != GetType())
                return false;
            return Equals((ConfigurationGroup)obj);
        }

        public override int GetHashCode()
        {
            return GroupKey;
        }

        public override string ToString()
        {
            return $"GroupKey: {GroupKey}, DisplayName: {DisplayName}";
        }
    }
}
