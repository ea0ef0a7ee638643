/*
 * Broadcasts a shutdown notice through the default weak-reference messenger. Every handler added
 * through Register gets the same instance before Send returns. Any handler can set
 * PreventShutDown, and the caller reads it from the returned message.
 */
using CommunityToolkit.Mvvm.Messaging;

using System;

namespace Galsanex.ViewModel.Messaging;

public class ShuttingDownMessage
{
	public static ShuttingDownMessage Send()
	{
		var message = new ShuttingDownMessage();
		WeakReferenceMessenger.Default.Send(message);
		return message;
	}

	public static void Register(object handler, Action<ShuttingDownMessage> onPreviewShutdownAction)
	{
		WeakReferenceMessenger.Default.Register<ShuttingDownMessage>(handler, (r, m) =>
		{
			onPreviewShutdownAction(m);
		});
	}

	public static void Unregister(object handler)
	{
		WeakReferenceMessenger.Default.Unregister<ShuttingDownMessage>(handler);
	}

	public bool PreventShutDown { get; set; }
}
