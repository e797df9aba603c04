namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;

    /// <summary>
    /// One page of browse results.
    /// </summary>
    public class BrowseResult
    {
        public IReadOnlyList<BrowseItem> Items { get; init; } = [];

        /// <summary>
        /// Total across all pages, so it can exceed Items.Count.
        /// </summary>
        public int TotalCount { get; init; }

        /// <summary>
        /// Null when there are no more pages.
        /// </summary>
        public string? ContinuationToken { get; init; }

        /// <summary>
        /// Transient status message for the UI.
        /// </summary>
        public string? StatusMessage { get; init; }
    }
