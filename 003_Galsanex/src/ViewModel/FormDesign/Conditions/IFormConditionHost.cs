/*
 * Contracts for form conditions: a host holding conditional-action metadata for a record type, and
 * view models exposing a display string, a value and the action data.
 */
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.ViewModel.FormDesign.Conditions
{
    public interface IFormConditionHost
    {
        ConditionalActionMetaData FormConditionMetaData { get; set; }
        RecordType RecordType { get; }
    }

    public interface IConditionalActionDataViewModel
    {
        string DisplayValue { get; }
        object Value { get; }

        object GetConditionalActionData();
    }

    public interface IConditionalActionDataViewModel<out T> : IConditionalActionDataViewModel
    {
        /// <summary>
        /// Hides the object Value with a typed one, and out T makes the interface covariant.
        /// </summary>
        new T Value { get; }
    }
}
