/*
 * Carries the result of finishing a capture: whether it was aborted and the captured points, which
 * may be null.
 */
using GARRINIX.Geometry; using Galsanex.Data;

namespace Galsanex.ViewModel.Map;

public class CompleteCaptureEventArgs : HandledEventArgs
{
  public bool Aborted { get; }

  public IList<Point2D>? PrepopulatedGeometry { get; }

  public CompleteCaptureEventArgs(bool aborted, IList<Point2D>? prepopulatedGeometry = null)
  {
    Aborted = aborted;
    PrepopulatedGeometry = prepopulatedGeometry;
  }
}
