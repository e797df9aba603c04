using System.Windows.Controls;

namespace ValsaNia.Features.ApplicationFeatures.Services
{
	/// <summary>
	/// Represents an entry for a footer component, including its UI control and display weight.
	/// </summary>
	/// <param name="Control">The UserControl that will be displayed in the footer.</param>
	/// <param name="Weight">The relative weight or priority used to determine the order of the control in the footer.</param>
	internal record FooterComponentEntry(UserControl Control, int Weight);
}
