/*
 * Holds the editable fields of one vendor product read from a JSON object, checks its image and
 * links over HTTP, and writes the edited fields back to JSON. Field setters call the owner's
 * change callback, and the URL setters also reset the matching validity flag. Setting ImageUrl
 * starts LoadImageAsync, which fetches and decodes the picture and, whether that works or fails,
 * then starts ValidateAllLinksAsync to send HEAD requests for the manual, product page and
 * quick-start URLs. Results land in paired Is…Valid, Is…Validated and …Error properties that
 * HasIssues and IssueSummary read, and the optional issues callback lets a parent list refresh.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using ValsaNia.Controls;
using ValsaNia.Utilities;
using WpfApp = System.Windows.Application;
using WpfInput = System.Windows.Input;
using WpfMedia = System.Windows.Media;

namespace ValsaNia.Features.DevelopmentTools.ViewModels;

/// <summary>
/// ViewModel for a single product.
/// </summary>
public class ProductViewModel : BaseViewModel
{
    /// <summary>
    /// Shared client used both for the image GET and for the HEAD link checks, so its timeout and
    /// handler settings apply to both.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Invoked after any edit to a stored field actually changes its value; it is not invoked for
    /// validation state.
    /// </summary>
    private readonly Action _onChanged;
    /// <summary>
    /// Optional; invoked whenever a validity flag that feeds HasIssues flips, and again after each
    /// image load and link pass.
    /// </summary>
    private readonly Action? _onIssuesChanged;
    /// <summary>
    /// Kept so ToJsonObject can start from a copy of every key the source had, including ones this
    /// class does not expose.
    /// </summary>
    private readonly JsonObject _originalJson;

    private object? _loadedImage;
    private bool _isImageValid;
    private bool _isImageLoading;
    /// <summary>
    /// The Valid flags hold the last check result; the Validated flags below record that a check
    /// has run, so "not checked yet" and "failed" can be told apart.
    /// </summary>
    private bool _isManualUrlValid;
    private bool _isProductPageValid;
    private bool _isQuickStartUrlValid;
    private bool _isValidatingLinks;
    private bool _isValidated;
    private bool _isManualUrlValidated;
    private bool _isProductPageValidated;
    private bool _isQuickStartUrlValidated;
    private string _modelCode = string.Empty;
    private string _productType = string.Empty;
    private string _power = string.Empty;
    private string _notes = string.Empty;
    private string _manualUrl = string.Empty;
    private string _productPage = string.Empty;
    private string _imageUrl = string.Empty;
    private string _quickStartUrl = string.Empty;
    private string _imageError = string.Empty;
    private string _manualUrlError = string.Empty;
    private string _productPageError = string.Empty;
    private string _quickStartUrlError = string.Empty;

    /// <summary>
    /// Initializes a new instance of the ProductViewModel class.
    /// </summary>
    public ProductViewModel(string vendorName, string productName, JsonObject json, HttpClient httpClient, Action onChanged, Action? onIssuesChanged = null)
    {
        VendorName = vendorName;
        ProductName = productName;
        _httpClient = httpClient;
        _onChanged = onChanged;
        _onIssuesChanged = onIssuesChanged;
        _originalJson = json;

        // Missing keys, JSON nulls and non-scalar values all come back as empty strings, so every
        // field starts non-null.
        _modelCode = GetStringProperty(json, "modelCode");
        _productType = GetStringProperty(json, "productType");
        _power = GetStringProperty(json, "power");
        _notes = GetStringProperty(json, "notes");
        _manualUrl = GetStringProperty(json, "manualUrl");
        _productPage = GetStringProperty(json, "productPage");
        _imageUrl = GetStringProperty(json, "imageUrl");
        _quickStartUrl = GetStringProperty(json, "quickStartUrl");

        // ReloadImageCommand runs the full chain, since LoadImageAsync ends by starting a link
        // pass.
        ReloadImageCommand = new AsyncRelayCommand(LoadImageAsync);
        ValidateLinksCommand = new AsyncRelayCommand(ValidateAllLinksAsync);
        SearchGoogleCommand = new RelayCommand(_ => OpenGoogleSearch());
    }

    public string VendorName { get; }
    public string ProductName { get; }
    /// <summary>
    /// Joined with one space, e.g. vendor "Acme" and product "X1" give "Acme X1".
    /// </summary>
    public string DisplayName => $"{VendorName} {ProductName}";

    public string ModelCode
    {
        get => _modelCode;
        set
        {
            // _onChanged fires only when SetField reports a change, so assigning the same text
            // again does not mark the product edited.
            if (SetField(ref _modelCode, value))
            {
                _onChanged();
            }
        }
    }

    public string ProductType
    {
        get => _productType;
        set
        {
            if (SetField(ref _productType, value))
            {
                _onChanged();
            }
        }
    }

    public string Power
    {
        get => _power;
        set
        {
            if (SetField(ref _power, value))
            {
                _onChanged();
            }
        }
    }

    public string Notes
    {
        get => _notes;
        set
        {
            if (SetField(ref _notes, value))
            {
                _onChanged();
            }
        }
    }

    public string ManualUrl
    {
        get => _manualUrl;
        set
        {
            if (SetField(ref _manualUrl, value))
            {
                _onChanged();
                // Clearing the flag while IsManualUrlValidated stays true makes HasIssues report
                // the new non-blank URL as invalid until the links are checked again.
                IsManualUrlValid = false;
            }
        }
    }

    public string ProductPage
    {
        get => _productPage;
        set
        {
            if (SetField(ref _productPage, value))
            {
                _onChanged();
                IsProductPageValid = false;
            }
        }
    }

    public string ImageUrl
    {
        get => _imageUrl;
        set
        {
            if (SetField(ref _imageUrl, value))
            {
                _onChanged();
                // Drops the old picture and validity at once, then starts a new load without
                // awaiting it; the load's own try/catch records any failure in ImageError.
                IsImageValid = false;
                LoadedImage = null;
                _ = LoadImageAsync();
            }
        }
    }

    public string QuickStartUrl
    {
        get => _quickStartUrl;
        set
        {
            if (SetField(ref _quickStartUrl, value))
            {
                _onChanged();
                IsQuickStartUrlValid = false;
            }
        }
    }

    public object? LoadedImage
    {
        get => _loadedImage;
        // Holds a frozen BitmapImage once a load succeeds, or null after ImageUrl changes.
        set => SetField(ref _loadedImage, value);
    }

    public bool IsImageValid
    {
        get => _isImageValid;
        set
        {
            if (SetField(ref _isImageValid, value))
            {
                // HasIssues is computed, so it must be re-announced by hand whenever one of its
                // inputs changes.
                OnPropertyChanged(nameof(HasIssues));
                _onIssuesChanged?.Invoke();
            }
        }
    }

    public bool IsImageLoading
    {
        get => _isImageLoading;
        set
        {
            // Only the transition to false raises the extra notification, i.e. once per finished
            // load.
            if (SetField(ref _isImageLoading, value) && !value)
            {
                // Notify SummaryText when validation completes
                OnPropertyChanged(nameof(IsValidated));
            }
        }
    }

    public string ImageError
    {
        get => _imageError;
        set => SetField(ref _imageError, value);
    }

    public bool IsManualUrlValid
    {
        get => _isManualUrlValid;
        set
        {
            if (SetField(ref _isManualUrlValid, value))
            {
                OnPropertyChanged(nameof(HasIssues));
                _onIssuesChanged?.Invoke();
            }
        }
    }

    public bool IsManualUrlValidated
    {
        get => _isManualUrlValidated;
        set => SetField(ref _isManualUrlValidated, value);
    }

    public string ManualUrlError
    {
        get => _manualUrlError;
        set => SetField(ref _manualUrlError, value);
    }

    public bool IsProductPageValid
    {
        get => _isProductPageValid;
        set
        {
            if (SetField(ref _isProductPageValid, value))
            {
                OnPropertyChanged(nameof(HasIssues));
                _onIssuesChanged?.Invoke();
            }
        }
    }

    public bool IsProductPageValidated
    {
        get => _isProductPageValidated;
        set => SetField(ref _isProductPageValidated, value);
    }

    public string ProductPageError
    {
        get => _productPageError;
        set => SetField(ref _productPageError, value);
    }

    /// <summary>
    /// Unlike the other validity flags, this one does not re-announce HasIssues, since the
    /// quick-start URL is not part of it.
    /// </summary>
    public bool IsQuickStartUrlValid
    {
        get => _isQuickStartUrlValid;
        set => SetField(ref _isQuickStartUrlValid, value);
    }

    public bool IsQuickStartUrlValidated
    {
        get => _isQuickStartUrlValidated;
        set => SetField(ref _isQuickStartUrlValidated, value);
    }

    public string QuickStartUrlError
    {
        get => _quickStartUrlError;
        set => SetField(ref _quickStartUrlError, value);
    }

    public bool IsValidatingLinks
    {
        get => _isValidatingLinks;
        set => SetField(ref _isValidatingLinks, value);
    }

    /// <summary>
    /// Set by LoadImageAsync in both its blank-URL branch and its finally block, and HasIssues
    /// stays false until then.
    /// </summary>
    public bool IsValidated
    {
        get => _isValidated;
        set => SetField(ref _isValidated, value);
    }

    /// <summary>
    /// Returns true if there are any validation issues (image failed or required links failed).
    /// Only returns true after validation has completed.
    /// </summary>
    public bool HasIssues
    {
        get
        {
            // Don't show issues until validation has completed
            if (!IsValidated)
            {
                return false;
            }

            // Missing or invalid image URL
            if (!IsImageValid && !string.IsNullOrWhiteSpace(ImageUrl))
            {
                return true;
            }
            if (string.IsNullOrWhiteSpace(ImageUrl))
            {
                return true;
            }

            // Missing or invalid product page URL
            if (string.IsNullOrWhiteSpace(ProductPage))
            {
                return true;
            }
            // The quick-start URL never contributes, so a failing quick-start link alone leaves
            // this false.
            if (IsProductPageValidated && !IsProductPageValid && !string.IsNullOrWhiteSpace(ProductPage))
            {
                return true;
            }

            // Invalid manual URL (optional, but if present and invalid, it's an issue)
            if (IsManualUrlValidated && !IsManualUrlValid && !string.IsNullOrWhiteSpace(ManualUrl))
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Returns a summary string of all issues for this product.
    /// </summary>
    public string IssueSummary
    {
        get
        {
            // Unlike HasIssues, this does not check IsValidated, so it reports the flags as they
            // stand whenever it is read.
            var issues = new List<string>();

            if (string.IsNullOrWhiteSpace(ImageUrl))
            {
                issues.Add("Missing image URL");
            }
            else if (!IsImageValid)
            {
                issues.Add($"Image: {ImageError}");
            }

            if (string.IsNullOrWhiteSpace(ProductPage))
            {
                issues.Add("Missing product page URL");
            }
            else if (IsProductPageValidated && !IsProductPageValid)
            {
                issues.Add($"Product page: {ProductPageError}");
            }

            if (IsManualUrlValidated && !IsManualUrlValid && !string.IsNullOrWhiteSpace(ManualUrl))
            {
                issues.Add($"Manual URL: {ManualUrlError}");
            }

            // Issues are joined one per line, e.g. a blank image URL and a 404 product page give
            // "Missing image URL\nProduct page: HTTP 404: Not Found".
            return issues.Count > 0 ? string.Join("\n", issues) : "No issues";
        }
    }

    public WpfInput.ICommand ReloadImageCommand { get; }
    public WpfInput.ICommand ValidateLinksCommand { get; }
    public WpfInput.ICommand SearchGoogleCommand { get; }

    private void OpenGoogleSearch()
    {
        // EscapeDataString encodes the space and any reserved characters, e.g. "Acme X1" becomes
        // "Acme%20X1".
        var searchQuery = Uri.EscapeDataString($"{VendorName} {ProductName}");
        var url = $"https://www.google.com/search?q={searchQuery}";
        try
        {
            // UseShellExecute hands the URL to the operating system, which opens it in the default
            // browser; any failure is swallowed so the command never throws.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
        catch
        {
            // Ignore errors
        }
    }

    /// <summary>
    /// Loads the product image from the URL asynchronously.
    /// </summary>
    public async Task LoadImageAsync()
    {
        if (string.IsNullOrWhiteSpace(ImageUrl))
        {
            // A blank URL skips the request but still marks validation done and starts the link
            // pass, just like the finally block below.
            ImageError = "No image URL";
            IsImageValid = false;
            IsValidated = true;
            OnPropertyChanged(nameof(HasIssues));
            OnPropertyChanged(nameof(IssueSummary));
            _onIssuesChanged?.Invoke();
            _ = ValidateAllLinksAsync();
            return;
        }

        IsImageLoading = true;
        ImageError = string.Empty;

        try
        {
            // Only 2xx responses are read and decoded; any other status is recorded as "HTTP code:
            // reason", e.g. "HTTP 404: Not Found".
            var response = await _httpClient.GetAsync(ImageUrl);
            if (response.IsSuccessStatusCode)
            {
                var bytes = await response.Content.ReadAsByteArrayAsync();
                // The bitmap is built on the UI dispatcher, and a decode failure inside is caught
                // there, so bad bytes become an "Invalid image" error instead of escaping.
                await WpfApp.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        var image = new WpfMedia.Imaging.BitmapImage();
                        image.BeginInit();
                        // OnLoad reads the whole stream during EndInit, so the bitmap does not
                        // need the MemoryStream afterwards.
                        image.CacheOption = WpfMedia.Imaging.BitmapCacheOption.OnLoad;
                        image.StreamSource = new MemoryStream(bytes);
                        image.EndInit();
                        // Freezing makes the bitmap read-only so bindings on other threads can use
                        // it.
                        image.Freeze();
                        LoadedImage = image;
                        IsImageValid = true;
                    }
                    catch (Exception ex)
                    {
                        ImageError = $"Invalid image: {ex.Message}";
                        IsImageValid = false;
                    }
                });
            }
            else
            {
                ImageError = $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}";
                IsImageValid = false;
            }
        }
        catch (TaskCanceledException)
        {
            // TaskCanceledException is caught before the general handler because HttpClient throws
            // it when its timeout elapses.
            ImageError = "Request timeout";
            IsImageValid = false;
        }
        catch (HttpRequestException ex)
        {
            ImageError = $"Network error: {ex.Message}";
            IsImageValid = false;
        }
        catch (Exception ex)
        {
            ImageError = $"Error: {ex.Message}";
            IsImageValid = false;
        }
        finally
        {
            // Runs on success and on every failure, so each load ends with validation marked done,
            // notifications raised and a link pass started without being awaited.
            IsImageLoading = false;
            IsValidated = true;
            OnPropertyChanged(nameof(HasIssues));
            OnPropertyChanged(nameof(IssueSummary));
            _onIssuesChanged?.Invoke();
            _ = ValidateAllLinksAsync();
        }
    }

    /// <summary>
    /// Validates all HTTP links for this product.
    /// </summary>
    public async Task ValidateAllLinksAsync()
    {
        // The three checks run one after another; each result is stored before the next request
        // starts.
        IsValidatingLinks = true;

        try
        {
            // Manual URL is optional, only validate if present
            var (manualValid, manualError) = await ValidateUrlWithErrorAsync(ManualUrl);
            // A blank URL comes back valid with no error, so an absent optional link never counts
            // as failed.
            IsManualUrlValid = manualValid;
            ManualUrlError = manualError;
            IsManualUrlValidated = true;

            // Product Page is required
            var (productPageValid, productPageError) = await ValidateUrlWithErrorAsync(ProductPage);
            IsProductPageValid = productPageValid;
            ProductPageError = productPageError;
            IsProductPageValidated = true;

            // Quick Start URL is optional, only validate if present
            var (quickStartValid, quickStartError) = await ValidateUrlWithErrorAsync(QuickStartUrl);
            IsQuickStartUrlValid = quickStartValid;
            QuickStartUrlError = quickStartError;
            IsQuickStartUrlValidated = true;

            OnPropertyChanged(nameof(HasIssues));
            OnPropertyChanged(nameof(IssueSummary));
            _onIssuesChanged?.Invoke();
        }
        finally
        {
            // Cleared in finally so the busy flag resets even if a setter or callback above
            // throws.
            IsValidatingLinks = false;
        }
    }

    /// <summary>
    /// Validates a URL and returns both success status and error message.
    /// </summary>
    private async Task<(bool isValid, string error)> ValidateUrlWithErrorAsync(string url)
    {
        // Blank means "nothing to check" and is reported as valid; callers decide separately
        // whether a blank value is itself an issue.
        if (string.IsNullOrWhiteSpace(url))
        {
            return (true, string.Empty);
        }

        try
        {
            // A HEAD request asks only for headers, so the link check does not download the page
            // body.
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            // Accepted codes are any 2xx plus 301 and 302; Redirect and Found are both 302.
            var response = await _httpClient.SendAsync(request);

            // Accept any successful status code or redirects
            if (response.IsSuccessStatusCode ||
                response.StatusCode == HttpStatusCode.Redirect ||
                response.StatusCode == HttpStatusCode.Found ||
                response.StatusCode == HttpStatusCode.Moved)
            {
                return (true, string.Empty);
            }

            return (false, $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}");
        }
        catch (TaskCanceledException)
        {
            // Errors use the same wording as LoadImageAsync, so the image and link errors read
            // alike in IssueSummary.
            return (false, "Request timeout");
        }
        catch (HttpRequestException ex)
        {
            return (false, $"Network error: {ex.Message}");
        }
        catch (Exception ex)
        {
            return (false, $"Error: {ex.Message}");
        }
    }

    public JsonObject ToJsonObject()
    {
        // Serializing and reparsing gives a deep copy, so the edits below never change
        // _originalJson and unknown keys are carried over.
        var obj = JsonNode.Parse(_originalJson.ToJsonString())!.AsObject();
        SetOrRemove(obj, "modelCode", ModelCode);
        SetOrRemove(obj, "productType", ProductType);
        SetOrRemove(obj, "power", Power);
        SetOrRemove(obj, "notes", Notes);
        SetOrRemove(obj, "manualUrl", ManualUrl);
        SetOrRemove(obj, "productPage", ProductPage);
        SetOrRemove(obj, "imageUrl", ImageUrl);
        SetOrRemove(obj, "quickStartUrl", QuickStartUrl);
        // Also save validation errors so they persist across restarts
        SetOrRemove(obj, "_imageError", ImageError);
        SetOrRemove(obj, "_manualUrlError", ManualUrlError);
        SetOrRemove(obj, "_productPageError", ProductPageError);
        SetOrRemove(obj, "_quickStartUrlError", QuickStartUrlError);
        return obj;
    }

    private static void SetOrRemove(JsonObject obj, string key, string value)
    {
        // Blank values delete the key instead of writing "", e.g. Notes set to "  " removes
        // "notes" from the output.
        if (string.IsNullOrWhiteSpace(value))
        {
            obj.Remove(key);
        }
        else
        {
            obj[key] = value;
        }
    }

    private static string GetStringProperty(JsonObject json, string propertyName)
    {
        // TryGetPropertyValue gives a null node for a JSON null, which fails the JsonValue test;
        // numbers and booleans come back as their JSON text.
        if (json.TryGetPropertyValue(propertyName, out var node) && node is JsonValue val)
        {
            return val.ToString();
        }

        return string.Empty;
    }
}
