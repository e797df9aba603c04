/*
 * Holds one vendor's name and products and keeps a count of products with issues, which each
 * product refreshes through the UpdateIssueCount callback given at load.
 */
using System.Collections.ObjectModel;
using ValsaNia.Controls;

namespace ValsaNia.Features.DevelopmentTools.ViewModels;

public class VendorViewModel : BaseViewModel
{
    private int _issueCount;

    public VendorViewModel(string vendorName)
    {
        VendorName = vendorName;
        Products = new ObservableCollection<ProductViewModel>();
    }

    public string VendorName { get; }
    public ObservableCollection<ProductViewModel> Products { get; }

    public int IssueCount
    {
        get => _issueCount;
        set => SetField(ref _issueCount, value);
    }

    public bool HasIssues => IssueCount > 0;

    public void UpdateIssueCount()
    {
        IssueCount = Products.Count(p => p.HasIssues);
        // HasIssues is derived from the count, so its change is raised here.
        OnPropertyChanged(nameof(HasIssues));
    }
}
