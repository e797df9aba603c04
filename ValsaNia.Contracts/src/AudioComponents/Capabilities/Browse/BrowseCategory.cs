using System.Diagnostics.CodeAnalysis;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;

    /// <summary>
    /// A top-level entry in a component's library. Id and Name must be set.
    /// </summary>
    public record BrowseCategory
    {
        public required string Id { get; init; }

        public required string Name { get; init; }

        /// <summary>
        /// Empty when the category has no icon.
        /// </summary>
        public string Icon { get; init; } = string.Empty;

        /// <summary>
        /// The Id of the AudioComponent that owns this category.
        /// </summary>
        public string AudioComponentId { get; init; } = string.Empty;

        /// <summary>
        /// Classification of the category in the component's own taxonomy.
        /// None means the component cannot classify the category reliably.
        /// </summary>
        public BrowseCategoryTag Tag { get; init; } = BrowseCategoryTag.None;
    }
