/*
 * Shows fixed text from a receiver parameter. Nothing here is editable: HasChanges is always
 * false, IsValid always true, and commit and undo do nothing. Refresh re-reads the parameter's
 * text so that the view can pick up a new value.
 */
using GARRINIX.Devices.Hemisphere;

namespace Galsanex.ViewModel.Configuration.Parameters
{
    public class DisplayTextParameterViewModel : ReceiverConfigurationParameterViewModel<DisplayTextConfigurationParameter>
    {
        /// <inheritdoc />
        public DisplayTextParameterViewModel(DisplayTextConfigurationParameter parameter) : base(parameter)
        {
            // The text is copied at construction; later changes on the parameter appear only after
            // Refresh.
            DisplayText = parameter.DisplayText;
        }

        /// <inheritdoc />
        public override bool HasChanges { get; }

        /// <inheritdoc />
        public override bool IsValid { get; } = true;


        public string? DisplayText
        {
            get => field;
            // Change notification is raised only when the text actually differs.
            set => SetProperty(ref field, value);
        }

        /// <inheritdoc />
        public override void CommitChanges(bool updateOriginal = true)
        {
        }

        /// <inheritdoc />
        public override void Refresh()
        {
            DisplayText = Parameter.DisplayText;
        }

        /// <inheritdoc />
        public override void Undo()
        {
        }
    }
}
