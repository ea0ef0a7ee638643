/*
 * Carries a progress percentage and caption for import events, mapping a missing percentage to 0
 * and flagging it as indeterminate.
 */
using System;

namespace Galsanex.Data
{
    public class ImportProgressEventArgs : AsyncEventArgs
    {
        public ImportProgressEventArgs(int? progress, string? caption)
        {
            this.Progress = progress ?? 0;
            this.Caption = caption;
            this.Indeterminant = progress == null;
        }

        public int Progress { get; }
        public string? Caption { get; }
        public bool Indeterminant { get; }
    }
}
