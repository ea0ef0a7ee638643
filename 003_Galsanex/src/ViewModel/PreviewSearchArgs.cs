/*
 * Handled-style event args carrying a record query. RaiseCompleted records whether the search was
 * aborted and then fires Completed.
 */
using System;
using Galsanex.Storage.Model.Query;

namespace Galsanex.ViewModel
{
    public class PreviewSearchArgs : HandledEventArgs
    {

        public PreviewSearchArgs(RecordQuery query)
        {
            Query = query;
        }

        public RecordQuery Query { get; set; }

        public bool Aborted { get; private set; }

        public event EventHandler<PreviewSearchArgs>? Completed;
        protected internal virtual void RaiseCompleted(bool aborted)
        {
            // Aborted is set before raising, so Completed handlers can read it.
            Aborted = aborted;
            Completed?.Invoke(this, this);
        }
    }
}
