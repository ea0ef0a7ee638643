/*
 * A string-keyed dictionary of form items, with extra Add overloads for a whole item or for a
 * label with optional bold.
 */
using System.Collections;
using System.Collections.Generic;

namespace Mvvm.Core.ViewModel.FormOverlay
{
    public interface IFormDictionary : IDictionary<string, FormItem>
    {
        void Add(FormItem formItem);
        void Add(string label, bool isBold = false);
    }
}
