/*
 * An exception that carries a caption and a list of labelled actions, so a warning can be shown
 * with choices. When no actions are passed, each constructor adds one no-op action labelled with
 * the Ok resource, so Actions starts with at least one entry.
 */
using System;
using System.Collections.Generic;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Configurations
{
    public class ConfigurationWarningException : Exception
    {
        private readonly List<Tuple<Action, string>> _actions;

        public ConfigurationWarningException(string message, string caption, params Tuple<Action, string>[] actions)
            : base(message)
        {
            Caption = caption;
            _actions = new List<Tuple<Action, string>>(actions);
            if (_actions.Count == 0)
                AddDefaultAction();
        }

        public ConfigurationWarningException(string message, Exception innerException,
            params Tuple<Action, string>[] actions) : base(message, innerException)
        {
            // The caption is the inner exception's type name, so innerException must not be null
            // here.
            Caption = innerException.GetType().Name;
            _actions = new List<Tuple<Action, string>>(actions);
            if (_actions.Count == 0)
                AddDefaultAction();
        }

        public string Caption { get; set; }

        public IList<Tuple<Action, string>> Actions => _actions;

        private void AddDefaultAction()
        {
            _actions.Add(new Tuple<Action, string>(() =>
            {
            }, Resources.Ok));
        }
    }
}
