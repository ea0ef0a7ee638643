/*
 * A list box that filters itself by its TextSearch.Text attached property, keeping items whose
 * TextSearch.TextPath member contains that text.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using DevExpress.Data.Filtering;
using DevExpress.Xpf.Editors;

namespace DevExpress.Xpf.ExpressionEditor.Native
{
    public class FunctionsListBox : ListBoxEdit
    {
        public FunctionsListBox()
        {
            var descriptor = DependencyPropertyDescriptor.FromProperty(TextSearch.TextProperty, typeof(TextSearch));
            descriptor.AddValueChanged(this, OnTextSearchTextChanged);
            Loaded += (s, e) =>
            {
                // Removing before adding prevents a second subscription when the control loads
                // again. The current text is then applied at once.
                descriptor.RemoveValueChanged(this, OnTextSearchTextChanged);
                descriptor.AddValueChanged(this, OnTextSearchTextChanged);
                OnTextSearchTextChanged(this, EventArgs.Empty);
            };
            Unloaded += (s, e) => descriptor.RemoveValueChanged(this, OnTextSearchTextChanged);
        }

        private void OnTextSearchTextChanged(object sender, EventArgs e)
        {
            string text = TextSearch.GetText(this);
            string textPath = TextSearch.GetTextPath(this);

            if (!String.IsNullOrEmpty(text) &&
                !String.IsNullOrEmpty(textPath))
            {
                // For TextPath Name and text abs, this gives Contains([Name], ?) with abs passed
                // as the parameter. If either value is empty, the filter is cleared.
                FilterCriteria = CriteriaOperator.Parse(String.Format("Contains([{0}], ?)", textPath), text);
            }
            else
            {
                FilterCriteria = null;
            }
        }
    }
}
