using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalbelor.Net.Ebook
{
    public sealed record TocNode
    {
        /// <summary>
        /// Unless set, each node gets a fresh Id, so separately built nodes never compare equal.
        /// </summary>
        public string Id { get; init; } = Guid.NewGuid().ToString();

        public required string Title
        {
            get => _title;
            // Equality and hashing see only the sanitized title.
            set => _title = EbookTitleText.Sanitize(value);
        }

        private string _title = "";
        /// <summary>
        /// The index of the chapter within the spine
        /// </summary>
        public required int ChapterIndex { set; get; }

        /// <summary>
        /// The depth the node resides in the tree.
        ///
        /// 0 = root-level.
        /// </summary>
        public required int Level { get; set; }
        /// <summary>
        /// Child nodes nested below this node
        /// </summary>
        public IReadOnlyList<TocNode> Children { get; set; } = [];
        /// <summary>
        /// The position of the reader within the book, if known.
        /// </summary>
        public double? Progress { get; set; }

        /// <summary>
        /// Children are compared element by element, recursing through the whole subtree, so
        /// separately built trees with equal values match.
        /// </summary>
        public bool Equals(TocNode? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            return Id == other.Id
                   && Title == other.Title
                   && ChapterIndex == other.ChapterIndex
                   && Level == other.Level
                   && Progress.Equals(other.Progress)
                   && Children.SequenceEqual(other.Children);
        }

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(Id);
            hash.Add(Title);
            hash.Add(ChapterIndex);
            hash.Add(Level);
            hash.Add(Progress);
            // Children are hashed in order, matching the ordered comparison in Equals.
            foreach (var child in Children)
                hash.Add(child);
            return hash.ToHashCode();
        }

    }
}
