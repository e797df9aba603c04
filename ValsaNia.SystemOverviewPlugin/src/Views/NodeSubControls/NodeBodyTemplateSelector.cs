using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Amplifiers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Computers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Networking;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Speakers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Views.NodeSubControls;

/// <summary>
/// Picks a body <see cref="DataTemplate"/> for a <see cref="DeviceNodeViewModel"/> based on its
/// <see cref="DeviceNodeViewModel.NodeType"/>. Passive items (or items whose node type is a
/// <see cref="SpeakerNodeType"/>) get the passive template; computers get the computer workstation
/// template when one is supplied, and otherwise the networking template; infrastructure types
/// (switch, router) get their dedicated compact template; amplifiers get the amplifier template
/// when one is supplied; everything else gets the active template.
/// </summary>
public sealed class NodeBodyTemplateSelector : DataTemplateSelector
{
    /// <summary>Template for the active-device card body, including the controls band.</summary>
    public DataTemplate? ActiveDeviceTemplate { get; set; }

    /// <summary>Template for the amplifier-device card body, including active controls and power-draw count.</summary>
    public DataTemplate? AmplifierDeviceTemplate { get; set; }

    /// <summary>Template for the passive-device card body (now-playing + volume bar only).</summary>
    public DataTemplate? PassiveDeviceTemplate { get; set; }

    /// <summary>Template for the networking-device card body (network-type dropdown).</summary>
    public DataTemplate? NetworkingDeviceTemplate { get; set; }

    /// <summary>Template for general computer workstations, including operating-system metadata.</summary>
    public DataTemplate? ComputerDeviceTemplate { get; set; }

    /// <inheritdoc/>
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        // Anything that is not a device node falls back to the base selector, which yields no
        // template.
        if (item is not DeviceNodeViewModel device)
        {
            return base.SelectTemplate(item, container);
        }

        // Passive wins over every kind check, so a passive computer or amplifier still gets the
        // passive body; speaker types are passive whatever the flag says.
        if (device.IsPassive || device.NodeType is SpeakerNodeType)
        {
            return PassiveDeviceTemplate!;
        }

        // Computers are tested before the switch and router check, so a computer never reaches the
        // plain networking branch; without a computer template it borrows the networking one.
        if (device.NodeType is ComputerNodeType)
        {
            return ComputerDeviceTemplate ?? NetworkingDeviceTemplate!;
        }

        if (device.NodeType is NetworkSwitchNodeType or RouterNodeType)
        {
            return NetworkingDeviceTemplate!;
        }

        // The flag or the type alone is enough to mark an amplifier; with no amplifier template it
        // falls back to the active body rather than returning null.
        return device.IsAmplifier || device.NodeType is AmplifierNodeType
            ? AmplifierDeviceTemplate ?? ActiveDeviceTemplate!
            : ActiveDeviceTemplate!;
    }
}
