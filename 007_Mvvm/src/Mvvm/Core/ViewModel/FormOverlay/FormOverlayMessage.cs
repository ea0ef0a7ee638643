/*
 * Carries form data to a dialog screen and holds the MessageResult chosen there. The constructor
 * marks it as a dialog with back navigation blocked, and each static Show builds the message,
 * awaits its Show call and returns it. Lifecycle steps are forwarded to the paired view model:
 * when appearing the base step runs first, when disappearing the view model goes first and may
 * cancel.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using DorneBex.Mvvm.ViewModel;

namespace Mvvm.Core.ViewModel.FormOverlay
{
    public class FormOverlayMessage : ScreenChangeMessage<FormOverlayViewModel>
    {
        public FormOverlayMessage(FormOverlayData data) : base(ViewContext.CleanOnMain)
        {
            Data = data;
            Type = ScreenRequestType.Dialog;
            IsBackPrevented = true;
        }

        public MessageResult Result { get; set; }

        public FormOverlayData Data { get; }

        internal protected override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel,
            bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        internal protected override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel,
            bool isReshow)
        {
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
        }

        internal protected override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel,
            bool isReshow, CancelEventArgs cancelEventArgs)
        {
            // Disappearing steps tolerate a missing view model and then run only the base step.
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

                // A cancel from the view model returns before the base disappearing step, which is
                // then skipped.
                if (cancelEventArgs.Cancel) return;
            }

            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        }

        internal protected override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);
            }

            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        /// <summary>
        /// Only this overload sets a title; the dictionary overload leaves it null.
        /// </summary>
        public static async Task<FormOverlayMessage> Show(IFormDictionary data, string title = null)
        {
            var msg = new FormOverlayMessage(new FormOverlayData(data) { Title = title });

            await msg.Show().ConfigureAwait(false);

            return msg;
        }

        public static async Task<FormOverlayMessage> Show(IDictionary<string, FormItem> formItems)
        {
            var msg = new FormOverlayMessage(new FormOverlayData(formItems));

            await msg.Show().ConfigureAwait(false);

            return msg;
        }

        /// <summary>
        /// Use this overload to set AllowCancel or other data before showing.
        /// </summary>
        public static async Task<FormOverlayMessage> Show(FormOverlayData data)
        {
            var msg = new FormOverlayMessage(data);

            await msg.Show().ConfigureAwait(false);

            return msg;
        }
    }
}
