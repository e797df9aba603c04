using System.Diagnostics.CodeAnalysis;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;

    /// <summary>
    /// One entry in a library listing; it can be playable, a container, both or neither.
    /// </summary>
    public record BrowseItem
    {
        public required string Id { get; init; }

        public required string Name { get; init; }

        public required BrowseItemType Type { get; init; }

        public string? ImageUrl { get; init; }

        public bool IsPlayable { get; init; }

        public bool IsContainer { get; init; }

        /// <summary>What source type this item belongs to.</summary>
        public string Ecosystem { get; init; } = string.Empty;

        /// <summary>The display name of the remote device supplying this item.</summary>
        public string SourceDeviceName { get; init; } = string.Empty;

        /// <summary>
        /// The Id of the AudioComponent that owns this item.
        /// </summary>
        public string AudioComponentId { get; init; } = string.Empty;

        /// <summary>
        /// Opaque handle kept for the owning component; its type is not fixed here.
        /// </summary>
        public object? NativeReference { get; init; }

        /// <summary>
        /// Artist, Album, Genre and Duration stay null when the source gives no such data.
        /// </summary>
        public string? Artist { get; init; }

        public string? Album { get; init; }

        public string? Genre { get; init; }

        public TimeSpan? Duration { get; init; }
    }
