/*
 * Runs the form overlay dialog: OK and Cancel record a MessageResult on the message and hide it.
 * OnAppeared keeps the message and its data and subscribes to each item's PropertyChanged; when an
 * item reports a change to IsValidValue, commands are asked to requery so OK enables once every
 * required item is valid. Dispose removes the same handlers.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AsyncAwaitBestPractices.MVVM;
using GalaSoft.MvvmLight;

namespace Mvvm.Core.ViewModel.FormOverlay
{
    public class FormOverlayViewModel : ScreenViewModel<FormOverlayMessage>
    {
        private readonly ICommandManager _commandManager;
        private AsyncCommand _cancelCommand;
        private FormOverlayData _data;
        private FormOverlayMessage _msg;
        private AsyncCommand _okCommand;

        public FormOverlayViewModel(ICommandManager commandManager)
        {
            _commandManager = commandManager;
        }

        public FormOverlayData Data
        {
            get => _data;
            set
            {
                _data = value;
                RaisePropertyChanged(nameof(Data));
            }
        }

        /// <summary>
        /// Commands are created on first read and reused afterwards.
        /// </summary>
        public ICommand CancelCommand =>
            _cancelCommand ??= new AsyncCommand(Cancel, _ => CanCancel());

        public ICommand OkCommand =>
            _okCommand ??= new AsyncCommand(ClickOk, _ => CanClickOk());

        private bool CanClickOk()
        {
            // No data yet means OK is allowed; otherwise optional items are ignored, so with two
            // required items and one invalid, OK is disabled.
            return Data == null || Data.FormItems.Where(item => item.IsRequired).All(item => item.IsValidValue);
        }

        private Task ClickOk()
        {
            // _msg is set in OnAppeared, so both commands rely on that having run.
            _msg.Result = MessageResult.OK;
            return _msg.Hide();
        }

        private bool CanCancel()
        {
            // Cancel is disabled only when data exists and forbids it.
            if (Data != null && !Data.AllowCancel) return false;

            return true;
        }

        private Task Cancel()
        {
            _msg.Result = MessageResult.Cancel;
            return _msg.Hide();
        }

        public override Task OnAppeared(FormOverlayMessage msg)
        {
            _msg = msg;
            Data = _msg.Data;

            foreach (var item in Data.FormItems)
            {
                item.PropertyChanged += WhenPropertyChanges;
            }

            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing && Data != null)
            {
                foreach (var item in Data.FormItems)
                {
                    item.PropertyChanged -= WhenPropertyChanges;
                }
            }
        }

        private void WhenPropertyChanges(object sender, PropertyChangedEventArgs e)
        {
            // Only IsValidValue changes matter; FormItem raises it whenever Value changes.
            if (sender is FormItem && e.PropertyName.Equals(nameof(FormItem.IsValidValue)))
            {
                // The global requery covers bound commands, and the OK command is also invalidated
                // directly.
                _commandManager.InvalidateRequerySuggested();
                _okCommand?.InvalidateCanExecute();
            }
        }
    }
}
