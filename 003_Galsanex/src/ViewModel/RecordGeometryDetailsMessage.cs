namespace Galsanex.ViewModel;

/// <summary>
///   Screen key for entity details within detailed record exploration. This ViewModel is intended to be used where
///   spatial Interactions are available to the user.
/// </summary>
/// <seealso cref="RecordDetailsScreenMessage"/>
public class RecordGeometryDetailsMessage : RecordDetailsScreenMessage
{
    /// <summary>
    /// Kept alongside the record so map interactions can use the feature's geometry.
    /// </summary>
    public RecordScreenGeometry ScreenGeometry { get; }

    /// <summary>
    /// The wrapped geometry's Data becomes the Record shown on the details screen.
    /// </summary>
    public RecordGeometryDetailsMessage(RecordScreenGeometry screenGeometry) : base(screenGeometry.Data)
    {
        ScreenGeometry = screenGeometry;
    }
}
