using ValsaNia.Contracts.Features.ApplicationFeatures;

namespace ValsaNia.Features.ApplicationFeatures.Services;

/// <summary>
/// Stores layout-independent footer components in ascending weight order
/// and raises a change notification when the set changes.
/// </summary>
/// <typeparam name="TView">The framework view type contributed by the host.</typeparam>
public sealed class FooterComponentRegistry<TView> : IFooterComponentRegistry<TView>
	where TView : class
{
	private readonly object gate = new();

	private readonly List<(TView Component, int Weight)>
		entries = new();

	/// <inheritdoc />
	public IReadOnlyList<TView> Components
	{
		get
		{
			// Returns a snapshot copy so callers can enumerate it while other threads add or
			// remove entries.
			lock (gate)
			{
				return entries.Select(entry => entry.Component).ToArray();
			}
		}
	}

	/// <inheritdoc />
	public event Action? Changed;

	/// <inheritdoc />
	public void Add(TView component, int weight)
	{
		ArgumentNullException.ThrowIfNull(component);

		lock (gate)
		{
			// Adding the same instance twice is a no-op and raises no notification.
			if (entries.Any(entry => ReferenceEquals(entry.Component, component)))
			{
				return;
			}

			// Inserting before the first strictly heavier entry keeps equal weights in the order
			// they were added.
			int insertIndex = entries.FindIndex(
				entry => entry.Weight > weight
			);

			if (insertIndex < 0)
			{
				insertIndex = entries.Count;
			}

			entries.Insert(insertIndex, (component, weight));
		}

		// Raised outside the lock so handlers can read Components or call back in without
		// deadlocking.
		Changed?.Invoke();
	}

	/// <inheritdoc />
	public void Remove(TView component)
	{
		lock (gate)
		{
			int removedCount = entries.RemoveAll(
				entry => ReferenceEquals(entry.Component, component)
			);

			if (removedCount == 0)
			{
				return;
			}
		}

		Changed?.Invoke();
	}
}
