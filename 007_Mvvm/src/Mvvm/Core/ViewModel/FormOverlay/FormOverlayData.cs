/*
 * Bundles what a form overlay shows: a title, whether cancelling is allowed (true unless changed),
 * the items and a by-key lookup. FormItems is a list of the values copied at construction, while
 * the indexer reads the live dictionary and so sees later changes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Mvvm.Core.ViewModel.FormOverlay
{
    public class FormOverlayData
    {
        private readonly IDictionary<string, FormItem> _formItems;

        public FormOverlayData(IDictionary<string, FormItem> formItems)
        {
            AllowCancel = true;

            _formItems = formItems;

            FormItems = new ReadOnlyCollection<FormItem>(formItems.Values.ToList());
        }

        public FormOverlayData(IFormDictionary formItems) : this((IDictionary<string, FormItem>)formItems)
        {
        }

        public IReadOnlyCollection<FormItem> FormItems { get; }
        public string Title { get; set; }

        public bool AllowCancel { get; set; }

        public FormItem this[string item] => _formItems[item];
    }
}
