/*
 * Map button that, when selected, shows a capture setup message for the parent feature view model
 * and returns that message's Show task. It holds no state, so Invalidate has nothing to refresh.
 */
using System.Threading.Tasks;
using Galsanex.Properties;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;


namespace Galsanex.ViewModel.Map {
    public class ChangeCaptureSettingsButton : MapFeatureButton {
        public ChangeCaptureSettingsButton(MapFeatureViewModel parent) : base(parent, StringResources.MapFeature_MethodButton, AppIcon.Settings) {

        }

        protected override Task OnSelect() {
            CaptureSetupMessage message = new(this.Parent, false);
            return message.Show();
        }

        public override void Invalidate() {

        }
    }
}
