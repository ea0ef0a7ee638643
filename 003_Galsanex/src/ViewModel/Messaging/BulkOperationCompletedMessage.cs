/*
 * Message type with no members, meaning only that a bulk operation finished.
 */
using Mvvm.Core.Notification;

namespace Galsanex.ViewModel.Messaging;

public class BulkOperationCompletedMessage : AsyncMessage
{
}
