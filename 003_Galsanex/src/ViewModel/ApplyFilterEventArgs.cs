/*
 * Carries a quick filter and its name to asynchronous apply-filter event handlers.
 */
using Galsanex.Model;

namespace Galsanex.ViewModel
{
    public class ApplyFilterEventArgs(QuickFilter filter, string name) : AsyncEventArgs
    {
        public QuickFilter Filter { get; } = filter;
        public string Name { get; } = name;
    }
}
