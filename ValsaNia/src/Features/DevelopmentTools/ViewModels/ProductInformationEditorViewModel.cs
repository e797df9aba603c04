/*
 * Loads a product-information JSON file from the solution's source tree into vendor and product
 * view models, lets them be edited, and writes the result back to the same path. The file's
 * top-level keys are vendors, except the "_metadata" entry, and each vendor maps product names to
 * objects. Every product view model gets the shared HttpClient, a callback that sets
 * HasUnsavedChanges, and its vendor's UpdateIssueCount callback, so edits enable saving and issue
 * counts follow each product. Link validation, issue navigation and image download walk all
 * products in vendor order. IsLoading and StatusMessage are shared by every long operation to
 * report progress and errors.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows.Input;
using ValsaNia.Controls;
using ValsaNia.Utilities;

namespace ValsaNia.Features.DevelopmentTools.ViewModels;

public class ProductInformationEditorViewModel : BaseViewModel
{
    /// <summary>
    /// One client with a 10-second timeout serves the image downloads here and is handed to every
    /// product view model.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    private bool _isLoading;
    private bool _hasUnsavedChanges;
    private VendorViewModel? _selectedVendor;
    private ProductViewModel? _selectedProduct;
    private string _statusMessage = string.Empty;
    private string _jsonFilePath = string.Empty;
    /// <summary>
    /// Copy of the "_metadata" entry taken at load; save writes a copy of it back first, so the
    /// entry survives a round trip without appearing as a vendor.
    /// </summary>
    private JsonNode? _metadata;

    public ProductInformationEditorViewModel()
    {
        Vendors = new ObservableCollection<VendorViewModel>();
        LoadCommand = new AsyncRelayCommand(LoadProductInformationAsync);
        // Save can run only while HasUnsavedChanges is true.
        SaveCommand = new AsyncRelayCommand(SaveProductInformationAsync, () => HasUnsavedChanges);
        ValidateAllLinksCommand = new AsyncRelayCommand(ValidateAllLinksAsync);
        JumpToNextIssueCommand = new RelayCommand(_ => JumpToNextIssue());
        DownloadAllImagesCommand = new AsyncRelayCommand(DownloadAllImagesAsync);
    }

    public ObservableCollection<VendorViewModel> Vendors { get; }

    public VendorViewModel? SelectedVendor
    {
        get => _selectedVendor;
        set
        {
            // When SetField reports a change, the derived product list is announced and its first
            // product is selected, or null when the vendor is null or has no products.
            if (SetField(ref _selectedVendor, value))
            {
                OnPropertyChanged(nameof(SelectedVendorProducts));
                SelectedProduct = SelectedVendorProducts?.FirstOrDefault();
            }
        }
    }

    public IEnumerable<ProductViewModel>? SelectedVendorProducts => _selectedVendor?.Products;

    public ProductViewModel? SelectedProduct
    {
        get => _selectedProduct;
        set => SetField(ref _selectedProduct, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetField(ref _statusMessage, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetField(ref _isLoading, value);
    }

    public bool HasUnsavedChanges
    {
        get => _hasUnsavedChanges;
        set => SetField(ref _hasUnsavedChanges, value);
    }

    /// <summary>
    /// Summed on each read; nothing in this class raises a change notice for it.
    /// </summary>
    public int TotalIssueCount => Vendors.Sum(v => v.IssueCount);

    public ICommand LoadCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ValidateAllLinksCommand { get; }
    public ICommand JumpToNextIssueCommand { get; }
    public ICommand DownloadAllImagesCommand { get; }

    private void JumpToNextIssue()
    {
        // Products are flattened in vendor order, then product order. Example: with A, B (issues),
        // C and C selected, currentIndex is 2, the first loop finds nothing and the wrap-around
        // loop checks 0..2 and picks B. With nothing selected, currentIndex is -1, so the scan
        // starts at 0 and the wrap loop runs zero times.
        var allProducts = Vendors.SelectMany(v => v.Products).ToList();
        var currentIndex = SelectedProduct != null ? allProducts.IndexOf(SelectedProduct) : -1;

        // Find next product with issues after current selection
        for (int i = currentIndex + 1; i < allProducts.Count; i++)
        {
            if (allProducts[i].HasIssues)
            {
                SelectProduct(allProducts[i]);
                return;
            }
        }

        // Wrap around to beginning
        for (int i = 0; i <= currentIndex; i++)
        {
            if (allProducts[i].HasIssues)
            {
                SelectProduct(allProducts[i]);
                return;
            }
        }

        StatusMessage = "No issues found!";
    }

    private void SelectProduct(ProductViewModel product)
    {
        // The vendor is set before the product because the SelectedVendor setter resets
        // SelectedProduct to that vendor's first product. A product no vendor contains changes
        // nothing.
        var vendor = Vendors.FirstOrDefault(v => v.Products.Contains(product));
        if (vendor != null)
        {
            SelectedVendor = vendor;
            SelectedProduct = product;
            // Newlines are replaced so the summary fits one status line.
            StatusMessage = $"Issues: {product.IssueSummary.Replace("\n", " | ")}";
        }
    }

    private async Task LoadProductInformationAsync()
    {
        // The finally block clears IsLoading on every exit, including the early returns below.
        IsLoading = true;
        StatusMessage = "Loading product information...";

        try
        {
            // Find solution directory by walking up
            var currentDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            DirectoryInfo? solutionDir = null;

            // The base directory itself is checked first, then each parent; the nearest directory
            // holding any .sln file wins. Reaching the root, where Parent is null, leaves
            // solutionDir null.
            while (currentDir != null && solutionDir == null)
            {
                if (currentDir.GetFiles("*.sln").Any())
                {
                    solutionDir = currentDir;
                }
                currentDir = currentDir.Parent;
            }

            if (solutionDir == null)
            {
                StatusMessage = "Could not find solution directory";
                return;
            }

            // The path points into the source tree, not the build output, so saves change that
            // copy.
            _jsonFilePath = Path.Combine(
                solutionDir.FullName,
                "ValsaNia",
                "Features",
                "ProductInformationCatalog",
                "Resources",
                "product-information.json");

            if (!File.Exists(_jsonFilePath))
            {
                StatusMessage = $"File not found: {_jsonFilePath}";
                return;
            }

            var json = await File.ReadAllTextAsync(_jsonFilePath);
            // A top-level array or scalar becomes null through the cast; malformed text throws and
            // is reported by the catch.
            var root = JsonNode.Parse(json) as JsonObject;

            if (root == null)
            {
                StatusMessage = "Invalid JSON structure";
                return;
            }

            // Cleared only after parsing succeeds, so a failed load leaves the earlier vendors in
            // place. A file without "_metadata" sets _metadata to null.
            Vendors.Clear();
            _metadata = root["_metadata"]?.DeepClone();

            foreach (var vendorProperty in root)
            {
                var vendorName = vendorProperty.Key;
                // The metadata entry is no vendor: it is kept aside above and written back by save.
                if (vendorName == "_metadata")
                {
                    continue;
                }

                // Vendor values that are not objects are skipped, as are non-object products
                // below.
                var productsObj = vendorProperty.Value as JsonObject;
                if (productsObj == null)
                {
                    continue;
                }

                var vendorVm = new VendorViewModel(vendorName);

                foreach (var productProperty in productsObj)
                {
                    var productName = productProperty.Key;
                    var productData = productProperty.Value as JsonObject;
                    if (productData == null)
                    {
                        continue;
                    }

                    var productVm = new ProductViewModel(
                        vendorName,
                        productName,
                        productData,
                        _httpClient,
                        MarkAsChanged,
                        vendorVm.UpdateIssueCount);

                    vendorVm.Products.Add(productVm);
                    // The image load is started and not awaited, so loading finishes while images
                    // may still be arriving. This method neither waits for that task nor catches
                    // its errors.
                    _ = productVm.LoadImageAsync();
                }

                Vendors.Add(vendorVm);
            }

            if (Vendors.Any())
            {
                // Through the setter, this also selects the first product of that vendor.
                SelectedVendor = Vendors.First();
            }

            StatusMessage = $"Loaded {Vendors.Count} vendors with {Vendors.Sum(v => v.Products.Count)} products";
            HasUnsavedChanges = false;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error loading: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task SaveProductInformationAsync()
    {
        if (string.IsNullOrEmpty(_jsonFilePath))
        {
            StatusMessage = "No file loaded to save";
            return;
        }

        IsLoading = true;
        StatusMessage = "Saving product information...";

        try
        {
            // The file is rebuilt from the kept metadata entry and the view models in collection
            // order, so key order follows load order and any non-object entries skipped on load are lost.
            var root = new JsonObject();
            // _metadata is null before any load or when the file had no such entry.
            if (_metadata != null)
            {
                root["_metadata"] = _metadata.DeepClone();
            }

            foreach (var vendor in Vendors)
            {
                var productsObj = new JsonObject();

                foreach (var product in vendor.Products)
                {
                    productsObj[product.ProductName] = product.ToJsonObject();
                }

                root[vendor.VendorName] = productsObj;
            }

            var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
            var json = root.ToJsonString(options);

            // The whole file is overwritten. On failure the catch reports it and HasUnsavedChanges
            // stays true, so saving can be retried.
            await File.WriteAllTextAsync(_jsonFilePath, json);
            StatusMessage = "Saved successfully!";
            HasUnsavedChanges = false;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error saving: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task ValidateAllLinksAsync()
    {
        IsLoading = true;
        StatusMessage = "Validating all links...";

        try
        {
            // Counted once before the loop. Example: vendors with 4, 0 and 2 products give 6, and
            // the status runs from 1/6 to 6/6.
            var totalProducts = Vendors.Sum(v => v.Products.Count);
            var processed = 0;

            foreach (var vendor in Vendors)
            {
                foreach (var product in vendor.Products)
                {
                    // Products are validated one at a time. An exception from any of them ends the
                    // whole run in the catch and leaves later products unchecked.
                    await product.ValidateAllLinksAsync();
                    processed++;
                    StatusMessage = $"Validating links... {processed}/{totalProducts}";
                }
            }

            StatusMessage = "Validation complete!";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error validating: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void MarkAsChanged()
    {
        HasUnsavedChanges = true;
    }

    private async Task DownloadAllImagesAsync()
    {
        // Fixed output folder; it is created inside the try, so a missing drive or denied write
        // there shows in the status message.
        const string downloadDirectory = @"D:\Temp\product-images";

        IsLoading = true;
        // Progress is numbered over this flattened list.
        var allProducts = Vendors.SelectMany(v => v.Products).ToList();
        var total = allProducts.Count;
        var downloaded = 0;
        var skipped = 0;
        var failed = 0;

        try
        {
            Directory.CreateDirectory(downloadDirectory);
            for (int i = 0; i < allProducts.Count; i++)
            {
                var product = allProducts[i];
                // Every product counts toward progress, including those later skipped or failed.
                StatusMessage = $"Downloading images... {i + 1}/{total}";

                if (string.IsNullOrWhiteSpace(product.ImageUrl))
                {
                    skipped++;
                    continue;
                }

                try
                {
                    // A relative or malformed URL throws here and is counted as failed by the
                    // inner catch.
                    var uri = new Uri(product.ImageUrl);
                    // Only the URL path is used, so ".../pic.png?size=2" gives ".png".
                    var extension = Path.GetExtension(uri.AbsolutePath);

                    // Default to jpg if no extension found
                    if (string.IsNullOrWhiteSpace(extension))
                    {
                        extension = ".jpg";
                    }

                    // Remove spaces from vendor and product names
                    var cleanVendor = product.VendorName.Replace(" ", "");
                    var cleanProduct = product.ProductName.Replace(" ", "");
                    // Example: vendor "Big Shop", product "Widget Pro" and a .png URL give
                    // "BigShop-WidgetPro.png". Only spaces are removed, so any other character the
                    // file system rejects makes the write throw, and the product counts as failed.
                    var filename = $"{cleanVendor}-{cleanProduct}{extension}";
                    var filePath = Path.Combine(downloadDirectory, filename);

                    // Skip if file already exists
                    if (File.Exists(filePath))
                    {
                        skipped++;
                        continue;
                    }

                    var imageBytes = await _httpClient.GetByteArrayAsync(product.ImageUrl);
                    await File.WriteAllBytesAsync(filePath, imageBytes);
                    downloaded++;
                }
                catch
                {
                    failed++;
                }
            }

            StatusMessage = $"Download complete: {downloaded} downloaded, {skipped} skipped, {failed} failed. Saved to {downloadDirectory}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error during download: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
}
