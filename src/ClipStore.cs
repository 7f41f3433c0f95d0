/*
 * Keeps captured clips newest-first in a list bounded by Capacity. Adding an item removes any
 * older item with the same Key and drops the oldest past the limit, and Changed fires after each
 * change so views can refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MultiClipboard
{
    class ClipStore
    {
        public int Capacity { get; private set; }
        public event Action Changed;
        readonly List<ClipItem> items = new List<ClipItem>();

        /// <summary>
        /// The capacity is clamped to at least 1, so 0 or a negative value keeps one item.
        /// </summary>
        public ClipStore(int capacity) { Capacity = Math.Max(1, capacity); }

        public IReadOnlyList<ClipItem> Items { get { return items; } }
        public int Count { get { return items.Count; } }

        public void Add(ClipItem item)
        {
            if (item == null) return;
            // Equal keys match even when both are null.
            int dup = items.FindIndex(x => x.Key == item.Key);       // 重複は先頭に繰り上げる
            if (dup >= 0) { Dispose(items[dup]); items.RemoveAt(dup); }
            items.Insert(0, item);
            Trim();
            Changed?.Invoke();
        }

        public int Resize(int capacity)
        {
            Capacity = Math.Max(1, capacity);
            int before = items.Count;
            Trim();                                          // 溢れた古いクリップを捨てる
            Changed?.Invoke();
            // This returns how many items were dropped: 10 items resized to 6 returns 4.
            return before - items.Count;
        }

        /// <summary>
        /// This previews the drop count without changing anything.
        /// </summary>
        public int WouldDrop(int capacity) { return Math.Max(0, items.Count - capacity); }

        public void Clear()
        {
            foreach (var i in items) Dispose(i);
            items.Clear();
            Changed?.Invoke();
        }

        public long Bytes { get { return items.Sum(x => x.Bytes); } }

        void Trim()
        {
            // Items are removed from the end, which holds the oldest.
            while (items.Count > Capacity)
            {
                Dispose(items[items.Count - 1]);
                items.RemoveAt(items.Count - 1);
            }
        }

        /// <summary>
        /// Only the thumbnail is released here; the format data is left as is.
        /// </summary>
        static void Dispose(ClipItem x)
        {
            try { x.Thumb?.Dispose(); } catch { }
            x.Thumb = null;
        }
    }
}
