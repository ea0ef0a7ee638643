/*
 * Editable item of type T that also carries an optional list of selectable values.
 */
using Galsanex.Model.Configuration.Parameters;
using System.Collections.Generic;

namespace Galsanex.ViewModel.Configuration.Parameters
{
    public class ChoiceParameterViewModel<T> : EditableItemViewModel<T>
    {
        public List<T>? Choices { get; set; }
    }
}
