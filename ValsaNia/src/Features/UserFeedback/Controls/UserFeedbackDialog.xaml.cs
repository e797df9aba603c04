using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;
using ValsaNia.Features.UserFeedback.Services;
using ValsaNia.Utilities;

namespace ValsaNia.Features.UserFeedback.Controls;

internal partial class UserFeedbackDialog : Window
{
    private readonly IProductInformationCatalog _productInformationCatalog;
    private readonly IConnectionFeedbackReporter _connectionFeedbackReporter;

    /// <summary>
    /// Both ComboBoxes host an inner TextBox, so TextChanged is caught as a routed event via
    /// AddHandler; SelectionChanged alone would miss typed text.
    /// </summary>
    public UserFeedbackDialog(IProductInformationCatalog productInformationCatalog, IConnectionFeedbackReporter connectionFeedbackReporter)
    {
        _productInformationCatalog = productInformationCatalog;
        _connectionFeedbackReporter = connectionFeedbackReporter;

        InitializeComponent();

        // Populate brand suggestions
        BrandComboBox.ItemsSource = _productInformationCatalog.GetAllBrands();

        // Subscribe to text changes in brand combobox to update submit button state
        BrandComboBox.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(OnFeedbackFieldChanged));
        // Subscribe to text changes in model combobox to update submit button state
        ModelComboBox.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(OnFeedbackFieldChanged));
    }

    /// <summary>
    /// Runs after the window handle exists, which the title-bar call needs; a missing or non-bool
    /// "UseDarkTitleBar" resource falls back to a light title bar.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        bool dark = TryFindResource("UseDarkTitleBar") is bool b && b;
        WindowExtensions.SetTitleBarDarkMode(this, dark);
    }

    /// <summary>
    /// Called when the selected brand changes.
    /// Updates the model suggestions based on the current brand.
    /// </summary>
    private void BrandComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Prefer the newly selected item, since Text still holds the previous value while
        // SelectionChanged runs; fall back to Text for typed input. A blank or whitespace-only
        // brand yields an empty model list instead of a catalog lookup.
        string selectedBrand = (BrandComboBox.SelectedItem as string ?? BrandComboBox.Text)?.Trim() ?? string.Empty;

        // Preserve current model text before changing ItemsSource
        string currentModel = ModelComboBox.Text;

        // Replacing ItemsSource can clear or change the editable text, so the model typed
        // beforehand is saved above and written back below.
        ModelComboBox.ItemsSource = string.IsNullOrEmpty(selectedBrand)
            ? Enumerable.Empty<string>()
            : _productInformationCatalog.GetProductsByBrand(selectedBrand);

        // Restore model text
        ModelComboBox.Text = currentModel;

        UpdateSubmitButtonState();
    }

    /// <summary>
    /// Called when text changes in the feedback TextBox.
    /// Enables or disables the submit button based on whether text is present.
    /// </summary>
    private void FeedbackTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateSubmitButtonState();
    }

    private void OnFeedbackFieldChanged(object sender, TextChangedEventArgs e)
    {
        UpdateSubmitButtonState();
    }

    /// <summary>
    /// Submit is enabled when any one field has non-whitespace text; all three may not be required,
    /// so a brand alone is enough to report.
    /// </summary>
    private void UpdateSubmitButtonState()
    {
        bool hasBrand = !string.IsNullOrWhiteSpace(BrandComboBox.Text);
        bool hasModel = !string.IsNullOrWhiteSpace(ModelComboBox.Text);
        bool hasFeedback = !string.IsNullOrWhiteSpace(FeedbackTextBox.Text);
        SubmitButton.IsEnabled = hasBrand || hasModel || hasFeedback;
    }

    /// <summary>
    /// Called when the Cancel button is clicked. Closes the dialog without reporting.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Called when the Close button is clicked. Closes the dialog without reporting.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Called when the Submit button is clicked. Reports the connection failure.
    /// </summary>
    private void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        // Capture user-provided data (may be empty)
        string brand = BrandComboBox.Text?.Trim() ?? string.Empty;
        // Fields are trimmed and null becomes empty, so the reporter always receives non-null
        // strings, possibly empty ones.
        string model = ModelComboBox.Text?.Trim() ?? string.Empty;
        string userDescription = FeedbackTextBox.Text?.Trim() ?? string.Empty;

        // Report with whatever information is provided
        _connectionFeedbackReporter.ReportFailedToConnect(brand, model, userDescription);

        // Setting DialogResult only has effect when the window was opened with ShowDialog; true
        // tells the caller a report was sent.
        DialogResult = true;
        Close();
    }
}
