using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

namespace ValsaNia.SystemOverviewPlugin.Windows;

/// <summary>
/// The overview's WPF view over ValsaNia.SystemOverview.Shared's SystemOverviewViewModel (closed over UserControl, the type of the selection
/// panel's control cards). The main window keeps it once created, so the model is activated each time it is shown.
/// </summary>
public partial class SystemOverviewView : UserControl
{
    private const double CardWidth = 220;
    private const double CardAnchorY = 24;

    private static readonly Dictionary<ConnectionType, Color> ConnectionColors = new()
    {
        [ConnectionType.Network] = Color.FromRgb(0x3B, 0x82, 0xF6),
        [ConnectionType.Optical] = Color.FromRgb(0xF5, 0x9E, 0x0B),
        [ConnectionType.RCA] = Color.FromRgb(0xEF, 0x44, 0x44),
        [ConnectionType.HDMI] = Color.FromRgb(0x8B, 0x5C, 0xF6),
        [ConnectionType.Wireless] = Color.FromRgb(0x14, 0xB8, 0xA6),
        [ConnectionType.Speaker] = Color.FromRgb(0xA8, 0xA2, 0x9E),
        [ConnectionType.USB] = Color.FromRgb(0x22, 0xC5, 0x5E),
    };

    private readonly SystemOverviewViewModel<UserControl> _model;
    private DeviceNodeViewModel? _draggedNode;
    private Point _grabOffset;

    internal SystemOverviewView(IServiceProvider services)
    {
        InitializeComponent();
        _model = SystemOverviewViewModel<UserControl>.Create(services, (control, model) => control.DataContext = model);
        DataContext = _model;
        Loaded += (_, _) => _model.OnActivated();
        _model.Connections.CollectionChanged += (_, _) => DrawConnections();
        _model.Nodes.CollectionChanged += OnNodesChanged;
        Legend.ChevronGlyph.Text = "▾";
        var legendItems = new StackPanel { Margin = new Thickness(8) };
        foreach (var type in Enum.GetValues<ConnectionType>())
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new Rectangle { Width = 24, Height = 3, Margin = new Thickness(0, 0, 6, 0), Fill = new SolidColorBrush(ConnectionColors[type]) });
            row.Children.Add(new TextBlock { Text = type.GetDisplayName() });
            legendItems.Children.Add(row);
        }
        Legend.ExpandedSection.Content = legendItems;
    }

    private void OnNodesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (DeviceNodeViewModel node in e.NewItems ?? Array.Empty<DeviceNodeViewModel>())
            node.PropertyChanged += OnNodePropertyChanged;
        foreach (DeviceNodeViewModel node in e.OldItems ?? Array.Empty<DeviceNodeViewModel>())
            node.PropertyChanged -= OnNodePropertyChanged;
        DrawConnections();
    }

    private void OnNodePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(DeviceNodeViewModel.CanvasLeft) or nameof(DeviceNodeViewModel.CanvasTop))
            DrawConnections();
    }

    /// <summary>A line from card to card per connection, in the connection type's colour (dashed while inactive).</summary>
    private void DrawConnections()
    {
        ConnectionLayer.Children.Clear();
        foreach (var connection in _model.Connections)
        {
            var source = _model.Nodes.FirstOrDefault(node => node.DeviceId == connection.SourceDeviceId);
            var target = _model.Nodes.FirstOrDefault(node => node.DeviceId == connection.TargetDeviceId);
            if (source is null || target is null) continue;
            ConnectionLayer.Children.Add(new Line
            {
                X1 = source.CanvasLeft + CardWidth / 2, Y1 = source.CanvasTop + CardAnchorY,
                X2 = target.CanvasLeft + CardWidth / 2, Y2 = target.CanvasTop + CardAnchorY,
                Stroke = new SolidColorBrush(ConnectionColors[connection.Type]),
                StrokeThickness = connection.IsSelected ? 4 : 2,
                StrokeDashArray = connection.IsActive ? null : new DoubleCollection { 4, 3 },
            });
        }
    }

    private void OnSurfaceMouseDown(object sender, MouseButtonEventArgs e) => _model.ClearSelection();

    private void OnNodeMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: DeviceNodeViewModel node } card) return;
        _model.SelectNode(node, Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
        _draggedNode = node;
        _grabOffset = e.GetPosition(card);
        card.CaptureMouse();
        e.Handled = true;
    }

    private void OnNodeMouseMove(object sender, MouseEventArgs e)
    {
        if (_draggedNode is null) return;
        var position = e.GetPosition(Surface);
        _draggedNode.CanvasLeft = Math.Max(0, position.X - _grabOffset.X);
        _draggedNode.CanvasTop = Math.Max(0, position.Y - _grabOffset.Y);
    }

    private void OnNodeMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_draggedNode is null) return;
        ((UIElement)sender).ReleaseMouseCapture();
        _model.OnNodeMoved(_draggedNode);
        _draggedNode = null;
    }
}
