/*
 * Handled-style event args carrying a quick report message, replaceable through Msg.
 */
namespace Galsanex.ViewModel
{
    public class PreviewGenerateReportArgs : HandledEventArgs
    {
        public PreviewGenerateReportArgs(GenerateQuickReportMessage msg)
        {
            Msg = msg;
        }
        public GenerateQuickReportMessage Msg { get; set; }
    }
}
