using Mvvm.Core;

namespace Galsanex.Subscription;

/// <summary>
/// A view model that the hosting view hands its view presenter to (null detaches it).
/// </summary>
public interface IViewPresenterAttachable
{
    void AttachViewPresenter(IViewPresenter viewPresenter);
}
