/*
 * Tracks the first visible row of a scrolling window, keeping it between 0 and item count minus
 * visible count as Up and Down move it one step at a time.
 */
using System;

namespace CfpFrontEnd.Tools
{
    public class Scroller
    {
        public int ItemCount { get; }

        public Scroller(int initialIndex, int itemCount, int visibleItemCount)
        {
            ItemCount = itemCount;
            // Stored as given; it is clamped only once Up or Down is called.
            _index = initialIndex;
            _visibleItemCount = visibleItemCount;
            // With 10 items and 4 visible this is 6, so the window shows at most items 6 to 9;
            // fewer items than visible slots give a negative value, which Adjust turns into index
            // 0.
            _maxScrollIndex = itemCount - visibleItemCount;
        }

        public void Up() => Adjust(-1);

        public void Down() => Adjust(1);

        private void Adjust(int delta)
        {
            _index = Math.Max(0, Math.Min(_maxScrollIndex, _index + delta));
        }

        public int Index => _index;

        public bool UpAvailable => _index > 0;

        public bool DownAvailable => _index < _maxScrollIndex;

        public bool ItemIsVisible(int itemIndex) => itemIndex >= _index && itemIndex < _index + _visibleItemCount;

        public static Scroller Empty { get; } = new Scroller(0, 0, 0);

        private int _index;

        private readonly int _visibleItemCount;
        private readonly int _maxScrollIndex;
    }
}
