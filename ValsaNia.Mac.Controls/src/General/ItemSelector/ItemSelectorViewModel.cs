/*
 * Base view model for a searchable item list. A derived class supplies the items through
 * LoadItemsAsync. StartLoadingAsync runs it under a token that also expires after 60 seconds,
 * copies the result into a master list, rebuilds the visible FilteredItems, restores a preselected
 * id and then downloads item images in the background. Changing FilterText rebuilds FilteredItems,
 * and setting SelectedItem raises SelectionChanged.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Threading;
using ValsaNia.Mac.Controls.Commands;
namespace ValsaNia.Mac.Controls.General.ItemSelector;

using Avalonia.Media.Imaging;
using System.IO;
using System.Net.Http;

public abstract class ItemSelectorViewModel : BaseViewModel, IDisposable
{
	private CancellationTokenSource? _cts;

	private SelectorItem? _selectedItem;

	private bool _isLoading;

	private bool _noItemsAvailable;

	private readonly List<SelectorItem> _allItems = new List<SelectorItem>();

	private string _filterText = string.Empty;

	/// <summary>
	/// One static client serves image downloads for every instance.
	/// </summary>
	private static readonly HttpClient HttpClient = new HttpClient();

	protected string? InitialSelectedId { get; set; }

	public SelectorItem? SelectedItem
	{
		get
		{
			return _selectedItem;
		}
		set
		{
			if (SetField(ref _selectedItem, value, "SelectedItem"))
			{
				SelectionChanged?.Invoke(this, value);
			}
		}
	}

	public ObservableCollection<SelectorItem> FilteredItems { get; } = new ObservableCollection<SelectorItem>();

	public string FilterText
	{
		get
		{
			return _filterText;
		}
		set
		{
			if (SetField(ref _filterText, value, "FilterText"))
			{
				ApplyFilter();
			}
		}
	}

	public bool IsLoading
	{
		get
		{
			return _isLoading;
		}
		private set
		{
			SetField(ref _isLoading, value, "IsLoading");
		}
	}

	public bool NoItemsAvailable
	{
		get
		{
			return _noItemsAvailable;
		}
		private set
		{
			SetField(ref _noItemsAvailable, value, "NoItemsAvailable");
		}
	}

	public ICommand ClearFilterCommand { get; }

	public event EventHandler<SelectorItem?>? SelectionChanged;

	protected ItemSelectorViewModel()
	{
		ClearFilterCommand = new RelayCommand(delegate
		{
			FilterText = string.Empty;
		}, null);
	}

	public void Cancel()
	{
		_cts?.Cancel();
	}

	protected async Task StartLoadingAsync()
	{
		// Cancelling the previous source stops an earlier load and its image downloads before the
		// new source replaces it.
		_cts?.Cancel();
		_cts?.Dispose();
		_cts = new CancellationTokenSource(TimeSpan.FromSeconds(60.0));
		IsLoading = true;
		NoItemsAvailable = false;
		try
		{
			List<SelectorItem> list = await LoadItemsAsync(_cts.Token);
			_allItems.Clear();
			_allItems.AddRange(list);
			// IsLoading is cleared first because ApplyFilter only updates NoItemsAvailable when
			// not loading.
			IsLoading = false;
			ApplyFilter();
			RestoreInitialSelection();
			// Not awaited, so the list appears at once and items with an ImageUrl get their Image
			// as each download finishes.
			_ = LoadImagesAsync(list, _cts.Token);
		}
		catch (OperationCanceledException)
		{
		}
		catch
		{
			// Any failure other than cancellation shows the empty state; a cancelled load leaves
			// NoItemsAvailable false.
			NoItemsAvailable = true;
		}
		finally
		{
			IsLoading = false;
		}
	}

	private static async Task LoadImagesAsync(List<SelectorItem> items, CancellationToken ct)
	{
		IEnumerable<SelectorItem> iEnumerable = items.Where((SelectorItem i) => !string.IsNullOrEmpty(i.ImageUrl));
		Func<SelectorItem, Task> selector = delegate(SelectorItem i)
		{
			return LoadItemImageAsync(i, ct);
		};
		await Task.WhenAll(iEnumerable.Select(selector));
	}

	private static async Task LoadItemImageAsync(SelectorItem item, CancellationToken ct)
	{
		try
		{
			byte[] imageBytes = await HttpClient.GetByteArrayAsync(item.ImageUrl, ct);
			using MemoryStream stream = new MemoryStream(imageBytes);
			Bitmap bitmap = new Bitmap(stream);
			// Assigned on the UI thread because Image raises change notifications for bound views;
			// failures other than cancellation leave the item without an image.
			await Dispatcher.UIThread.InvokeAsync(() => item.Image = bitmap);
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch
		{
		}

	}

	private void RestoreInitialSelection()
	{
		if (InitialSelectedId != null)
		{
			// Looks only in FilteredItems, so an id hidden by the current filter gives null; the
			// field is set directly, so SelectionChanged is not raised.
			_selectedItem = FilteredItems.FirstOrDefault((SelectorItem i) => i.Id == InitialSelectedId);
			OnPropertyChanged("SelectedItem");
		}
	}

	private void ApplyFilter()
	{
		string query = _filterText.Trim();
		FilteredItems.Clear();
		foreach (SelectorItem item in _allItems)
		{
			// Example: query "ab" keeps DisplayName "Tab" or Subtitle "ABC"; an empty or
			// whitespace-only filter keeps every item, and a null Subtitle never matches.
			if (string.IsNullOrEmpty(query) || item.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) || (item.Subtitle?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
			{
				FilteredItems.Add(item);
			}
		}
		if (!IsLoading)
		{
			NoItemsAvailable = FilteredItems.Count == 0;
		}
	}

	protected abstract Task<List<SelectorItem>> LoadItemsAsync(CancellationToken cancellationToken);

	public void Dispose()
	{
		_cts?.Cancel();
		_cts?.Dispose();
		GC.SuppressFinalize(this);
	}
}
