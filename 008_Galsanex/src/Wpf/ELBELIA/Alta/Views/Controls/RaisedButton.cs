using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace ELBELIA.Alta.Views.Controls
{
    /// <summary>
    /// A button that stands above the surface it sits on: a plain button with a soft drop shadow.
    /// </summary>
    public class RaisedButton : Button
    {
        public RaisedButton()
        {
            Effect = new DropShadowEffect { ShadowDepth = 2, BlurRadius = 6, Opacity = 0.35 };
        }
    }
}
