using System;

namespace GARRINIX.Nmea
{
    /// <summary>
    /// Enumerates the fields of a span between separators, without allocating. Like
    /// string.Split, empty fields are kept, including one after a trailing separator, so each
    /// field's <see cref="Item.Index"/> matches its position in the sentence.
    /// </summary>
    public ref struct StringSpanSplitter
    {
        private readonly char _separator;
        private ReadOnlySpan<char> _remaining;
        private int _index;
        private bool _finished;

        public StringSpanSplitter(ReadOnlySpan<char> span, char separator)
        {
            _remaining = span;
            _separator = separator;
            _index = -1;
            _finished = false;
            Current = default;
        }

        public Item Current { get; private set; }

        public StringSpanSplitter GetEnumerator() => this;

        public bool MoveNext()
        {
            if (_finished)
            {
                return false;
            }

            _index++;
            var separatorIndex = _remaining.IndexOf(_separator);
            if (separatorIndex < 0)
            {
                Current = new Item(_index, _remaining);
                _remaining = ReadOnlySpan<char>.Empty;
                _finished = true;
                return true;
            }

            Current = new Item(_index, _remaining.Slice(0, separatorIndex));
            _remaining = _remaining.Slice(separatorIndex + 1);
            return true;
        }

        /// <summary>
        /// One field and its zero-based position.
        /// </summary>
        public readonly ref struct Item
        {
            public Item(int index, ReadOnlySpan<char> data)
            {
                Index = index;
                Data = data;
            }

            public int Index { get; }

            public ReadOnlySpan<char> Data { get; }
        }
    }
}
