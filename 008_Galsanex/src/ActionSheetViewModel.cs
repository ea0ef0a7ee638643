/*
 * Holds the items of an action sheet and publishes only those that can run when the sheet appears.
 * Each item is wrapped in a command that raises the item's tapped event, hides the sheet and then
 * runs the item's own command.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AsyncAwaitBestPractices;
using AsyncAwaitBestPractices.MVVM;
using LorroMex;
using Mvvm.Core;
using Galsanex.Ioc;
using Galsanex.Views.Behaviors;

namespace Galsanex
{
    public class ActionSheetViewModel : SheetViewModel<ActionSheetMessage>
    {
        readonly IEnumerable<ActionSheetItemViewModel> _actionSheetItems;
        IReadOnlyList<ActionSheetItemViewModel> _items;

        public ActionSheetViewModel(IEnumerable<ActionSheetItemViewModel> actionSheetItems, string headerText = null)
        {
            HeaderText        = headerText;
            _actionSheetItems = actionSheetItems ?? throw new ArgumentNullException(nameof(actionSheetItems));
        }

        public string HeaderText { get; }

        public IReadOnlyList<ActionSheetItemViewModel> Items
        {
            // A new filtered list is built on every read, so only items whose command exists and
            // can execute are shown.
            get => _items?.Where(i => i.Item?.Command != null && i.Item?.CanCommandExecute == true).ToList();
            private set
            {
                _items = value;
                RaisePropertyChanged();
            }
        }

        public override async Task OnAppearing(ActionSheetMessage message)
        {
            await base.OnAppearing(message)
                      .ConfigureAwait(false);

            // When the source is the deferred projection built in ActionSheetMessage, each
            // appearance runs it again and creates fresh item view models.
            Items =_actionSheetItems.ToList();

            // Only the items that pass the Items filter get the message, which their commands need
            // in order to hide the sheet.
            Items.ForEach(i => i.Message = message);
        }

        public sealed class ActionSheetItemViewModel
        {
            public ActionSheetItemViewModel(ActionSheetItem item)
            {
                if (item.Command is not null)
                {
                    Command = new AsyncCommand(async () =>
                                               {
                                                   item.RaiseTapped();

                                                   // The sheet is hidden before the item's command
                                                   // runs; a missing message skips the hide.
                                                   await (Message?.Hide() ?? Task.CompletedTask)
                                                       .ConfigureAwait(false);

                                                   await item.Command.ExecuteAsync(item.CommandParameter)
                                                             .ConfigureAwait(false);
                                               });
                }
                else
                {
                    Command = new AsyncCommand(async () =>
                                               {
                                                   item.RaiseTapped();

                                                   await Message.TryHide()
                                                                .ConfigureAwait(false);
                                               });
                }

                Item = item;
            }

            public ICommand Command { get; }

            public ActionSheetItem Item { get; }

            internal ActionSheetMessage Message { get; set; }
        }
    }
}
