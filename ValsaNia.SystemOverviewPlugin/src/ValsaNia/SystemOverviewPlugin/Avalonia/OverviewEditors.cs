/*
 * Builds the Avalonia control trees for the system overview's dialogs and its selection inspector
 * in code, binding each control by string path to a panel view model held by
 * SystemOverviewViewModel. Small static helpers create labels, bound text, two-way fields, command
 * buttons, templated item lists, collapsible sections and visibility bindings. Each dialog sets
 * its root panel's DataContext to one sub-panel view model, so the relative paths inside it
 * resolve there. The inspector also hosts the selection panel's SelectionControls in one shared
 * stack, rebuilding the rows whenever that collection changes and reordering them with buttons or
 * a drag grip. Dispose removes that subscription and detaches the hosted controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

namespace ValsaNia.SystemOverviewPlugin.Avalonia;

internal sealed class OverviewEditors : IDisposable
{
    private readonly SystemOverviewViewModel<Control> _model;
    private readonly TopologyCanvas _canvas;
    /// <summary>
    /// One panel created once; Inspector places it in its tree and ControlsChanged refills it, so
    /// the hosted control rows always appear inside that inspector.
    /// </summary>
    private readonly StackPanel _controls;
    /// <summary>
    /// Wrappers around the view model's controls, kept so their Content can be cleared before a
    /// rebuild or on Dispose; an Avalonia control has one visual parent, and clearing Content
    /// detaches it so it can be re-hosted.
    /// </summary>
    private readonly List<ContentControl> _controlHosts;
    public OverviewEditors(SystemOverviewViewModel<Control> model, TopologyCanvas canvas)
    {
        _model=model;
        _canvas=canvas;
        _controls=new() { Spacing=10 };
        _controlHosts=[];
    }
    private static StackPanel Stack(params Control[] children){var panel=new StackPanel { Spacing=10 };foreach(var c in children){panel.Children.Add(c);}return panel;}
    private static TextBlock Label(string text,bool title=false)=>new(){Text=text,FontSize=title?18:12,FontWeight=title?FontWeight.SemiBold:FontWeight.Normal,TextWrapping=TextWrapping.Wrap};
    /// <summary>
    /// Adding the "secondary" style class lets styles render this text as subordinate; the binding
    /// path resolves against the inherited DataContext.
    /// </summary>
    private static TextBlock BoundText(string path,bool secondary=false){var text=new TextBlock{TextWrapping=TextWrapping.Wrap};text.Bind(TextBlock.TextProperty,new Binding(path));if(secondary){text.Classes.Add("secondary");}return text;}
    private static Button Command(string label,string path){var b=new Button{Content=label};b.Bind(Button.CommandProperty,new Binding(path));return b;}
    /// <summary>
    /// Two-way, so typing writes straight back into the view model property named by the path.
    /// </summary>
    private static TextBox Field(string path,string? watermark=null){var t=new TextBox{PlaceholderText=watermark,HorizontalAlignment=HorizontalAlignment.Stretch};t.Bind(TextBox.TextProperty,new Binding(path){Mode=BindingMode.TwoWay});return t;}
    /// <summary>
    /// The converter turns several value kinds into visibility: a bool passes through, an int shows
    /// only above zero, null hides and any other object shows. For example SelectedCount 0 hides a
    /// row and 3 shows it, while a non-null SelectedConnection shows the connection panel. A
    /// leading "!" in a path is Avalonia's negation operator.
    /// </summary>
    private static Control Visible(Control control,string path)
    {
        control.Bind(Visual.IsVisibleProperty,new Binding(path)
        {
            Converter=new global::Avalonia.Data.Converters.FuncValueConverter<object,bool>(value=>value switch{bool b=>b,int i=>i>0,null=>false,_=>true})
        });
        return control;
    }
    private static StackPanel Buttons(params Control[] children){var panel=Stack(children);panel.Orientation=Orientation.Horizontal;panel.HorizontalAlignment=HorizontalAlignment.Right;return panel;}
    /// <summary>
    /// Each item gets a control from create with the item as its DataContext, so bindings inside
    /// the row resolve against the item; ItemsSource is bound by path relative to the list's own
    /// DataContext.
    /// </summary>
    private static ItemsControl Items<T>(string path,Func<T,Control> create)where T:class=>new(){ItemTemplate=new FuncDataTemplate<T>((item,_)=>create(item)),[!ItemsControl.ItemsSourceProperty]=new Binding(path)};
    private static Control Section(string name,Control child,bool open=false)=>new Expander { Header=name, Content=child, IsExpanded=open, Margin=new Thickness(0,5) };
    /// <summary>
    /// The title is placed first, then content in argument order. The DataContext set here flows
    /// down to every child, and cycling tab navigation keeps Tab wrapping inside the dialog instead
    /// of leaving it.
    /// </summary>
    private static Control Dialog(string title,object context,params Control[] content){var panel=Stack([Label(title,true),..content]);panel.DataContext=context;panel.Focusable=true;KeyboardNavigation.SetTabNavigation(panel,KeyboardNavigationMode.Cycle);return panel;}

    /// <summary>
    /// Typing into the search field updates Filter.SearchText two-way; rows in both lists bind
    /// "SelectCommand" against their own item, so a click runs that item's command.
    /// </summary>
    internal Control AddNode()=>Dialog("Add component",_model.AddNodePanel,Field("Filter.SearchText","Search components and saved devices"),Visible(Label("Your saved devices"),"Filter.HasFavoriteMatches"),Items<FavoriteDeviceItem>("Filter.FavoriteDeviceItems",item=>SelectionButton(item.DisplayName,item.Brand+" "+item.ProductName,"SelectCommand")),Label("Components"),Items<NodeTypeItemViewModel>("Filter.NodeTypeItems",item=>SelectionButton(item.DisplayName,item.Description,"SelectCommand")),Visible(Label("No components match your search."),"!Filter.HasMatches"),Buttons(Command("Cancel","CancelCommand")));
    internal Control AddRoom()=>Dialog("Add room",_model.AddRoomPanel,Label("Name"),Field("Name","Living room"),Buttons(Command("Cancel","CancelCommand"),Command("Add room","ConfirmCommand")));

    /// <summary>
    /// Offers two paths: DismissCommand for an empty canvas or AcceptCommand to start detection.
    /// </summary>
    internal Control Welcome()=> Dialog("Welcome to System Overview",_model.WelcomePanel,Label("Build a picture of your HiFi system. Add components and rooms, connect their ports, and see what is playing across your system."),Label("Start with automatic detection, or add components yourself."),Buttons(Command("Start with an empty canvas","DismissCommand"),Command("Auto-detect","AcceptCommand")));

    /// <summary>
    /// All three step views are built up front and bound to separate step flags, so the view model
    /// switches steps by toggling IsDetectingStep, IsSelectingStep or IsAddingStep; StatusText
    /// stays visible across every step.
    /// </summary>
    internal Control AutoDetect()
    {
        // Besides an overall indeterminate bar, each detector gets its own bar bound to its
        // Progress on a 0 to 1 scale.
        var detecting=Stack(
            new ProgressBar{IsIndeterminate=true,Height=4},
            Items<DetectorProgressViewModel>("Detectors",item=>{var progress=new ProgressBar{Minimum=0,Maximum=1,Height=3};progress.Bind(RangeBase.ValueProperty,new Binding("Progress"));return Stack(BoundText(nameof(DetectorProgressViewModel.DisplayName)),progress);}),
            Buttons(Command("Cancel","CancelCommand"),Command("Stop scan","StopCommand")));
        // Each detected item's checkbox writes IsSelected two-way, which the select-all and
        // deselect-all commands can also change.
        var selecting=Stack(
            Buttons(Command("Select all","SelectAllCommand"),Command("Deselect all","DeselectAllCommand")),
            Items<DetectedItemViewModel>("DetectedItems",item=>{var checkBox=new CheckBox{Content=Stack(Label(item.DisplayName),Label(item.SubText)),Margin=new Thickness(0,4)};checkBox.Bind(ToggleButton.IsCheckedProperty,new Binding("IsSelected"){Mode=BindingMode.TwoWay});return checkBox;}),
            Visible(Label("No new components found."),"!HasDetectedItems"),
            Buttons(Command("Cancel","CancelCommand"),Command("Scan again","BackCommand"),Command("Add to canvas","AddToCanvasCommand")));
        var adding=Stack(new ProgressBar{IsIndeterminate=true,Height=4},BoundText("AddingStatusText"));
        return Dialog("Auto-detect components",_model.AutoDetectPanel,BoundText("StatusText"),Visible(detecting,"IsDetectingStep"),Visible(selecting,"IsSelectingStep"),Visible(adding,"IsAddingStep"));
    }

    /// <summary>
    /// Icons and Ports resolve against EditNodePanel here, so that panel supplies IconOptions,
    /// InputPorts, OutputPorts and the add-port commands.
    /// </summary>
    internal Control EditNode()=>Dialog("Edit component",_model.EditNodePanel,Label("Name"),Field("DisplayName"),Section("Icon",Icons(),true),Section("Inputs",Ports("InputPorts","AddInputPortCommand"),true),Section("Outputs",Ports("OutputPorts","AddOutputPortCommand"),true),Buttons(Command("Cancel","CancelCommand"),Command("Save changes","ConfirmCommand")));
    /// <summary>
    /// Static and context-free: it binds IconOptions against whatever DataContext it lands in,
    /// which lets both the edit dialog and the inspector reuse it.
    /// </summary>
    private static Control Icons()
    {
        var icons=Items<NodeIconOptionViewModel>("IconOptions",icon=>{
            // The icon's path data is parsed into geometry and stretched uniformly into a 24 by 24
            // box.
            var glyph=new global::Avalonia.Controls.Shapes.Path{Data=Geometry.Parse(icon.PathData),Width=24,Height=24,Stretch=Stretch.Uniform,StrokeThickness=1.4};
            // A dynamic resource lets the stroke follow theme changes of TextPrimaryBrush.
            glyph.Bind(global::Avalonia.Controls.Shapes.Shape.StrokeProperty,new DynamicResourceExtension("TextPrimaryBrush"));
            var button=Command(icon.Name,"SelectCommand");
            button.Content=Stack(glyph,Label(icon.Name));
            button.Margin=new Thickness(3);
            ToolTip.SetTip(button,icon.Name);
            return button;
        });
        // A wrap panel lets icon buttons flow onto further rows instead of one long line.
        icons.ItemsPanel=new FuncTemplate<Panel>(()=>new WrapPanel());
        return icons;
    }
    /// <summary>
    /// Callers pass different command names: the edit dialog uses AddInputPortCommand and
    /// AddOutputPortCommand, the inspector AddInputCommand and AddOutputCommand.
    /// </summary>
    private static Control Ports(string path,string addCommand)=>Stack(
        Items<EditablePortViewModel>(path,item=>
        {
            var grid=new Grid { ColumnDefinitions=new("*,Auto"),Margin=new Thickness(0,4) };
            // The choices come directly from the item rather than through a binding, while the
            // chosen option is written back two-way.
            var combo=new ComboBox{ItemsSource=item.AvailableConnectionTypes,HorizontalAlignment=HorizontalAlignment.Stretch,
                ItemTemplate=new FuncDataTemplate<ConnectionTypeOption>((option,_)=>Label(option.DisplayName))};
            combo.Bind(SelectingItemsControl.SelectedItemProperty,new Binding("SelectedConnectionType"){Mode=BindingMode.TwoWay});
            grid.Children.Add(Stack(Field("Label","Port name"),combo));
            // The remove button sits in the Auto column so the name field and type picker take the
            // remaining width.
            var remove=Command("×","RemoveCommand");ToolTip.SetTip(remove,"Remove port");Grid.SetColumn(remove,1);grid.Children.Add(remove);
            return grid;
        }),
        Command("Add port",addCommand));
    internal Control Inspector()
    {
        var panel=_model.SelectionPanel;
        var roomColors=Items<RoomColorOptionViewModel>(nameof(SelectionPanelViewModel<Control>.RoomColorOptions),option=>
        {
            // The swatch's background is parsed from the option's hex string.
            var swatch=new Button{Width=28,Height=24,Background=new SolidColorBrush(Color.Parse(option.ColorHex)),Margin=new Thickness(2)};
            // A click handler is used instead of a command binding so the option itself reaches
            // the panel's command as its parameter.
            swatch.Click+=(_,_)=>panel.SelectRoomColorCommand.Execute(option);
            ToolTip.SetTip(swatch,option.ColorHex);
            return swatch;
        });
        roomColors.ItemsPanel=new FuncTemplate<Panel>(()=>new WrapPanel());
        var roomPanel=Stack(
            Label("Room"),Field(nameof(SelectionPanelViewModel<Control>.SelectedRoomName)),
            roomColors,
            Command("Remove room","DeleteRoomCommand"));
        var connectionPanel=Stack(BoundText("SelectedConnection.TypeDisplayName"),BoundText("SelectedConnection.SourceDeviceName"),BoundText("SelectedConnection.SourcePortName",true),
            Label("↓"),BoundText("SelectedConnection.TargetDeviceName"),BoundText("SelectedConnection.TargetPortName",true),
            BoundText("SelectedConnection.StatusText"),BoundText("SelectedConnection.ActiveReason",true));
        // Removal goes through the canvas's DeleteSelection rather than a view model command; the
        // button shows only while SelectedConnection is a ConnectionViewModel.
        var removeConnection=new Button{Content="Remove connection"};removeConnection.Click+=(_,_)=>_canvas.DeleteSelection();
        removeConnection.Bind(Visual.IsVisibleProperty,new Binding("SelectedConnection"){Converter=new global::Avalonia.Data.Converters.FuncValueConverter<object?,bool>(value=>value is ConnectionViewModel)});
        connectionPanel.Children.Add(removeConnection);
        var controlEditors=Stack(Label("Name"),Field("DisplayName"),Icons());
        // Rebinding DataContext makes "DisplayName" and "IconOptions" inside resolve against
        // ManualNodeProperties instead of the selection panel.
        controlEditors.Bind(StyledElement.DataContextProperty,new Binding(nameof(SelectionPanelViewModel<Control>.ManualNodeProperties)));
        var portEditors=Stack(Section("Inputs",Ports("InputPorts","AddInputCommand"),false),Section("Outputs",Ports("OutputPorts","AddOutputCommand"),false));
        portEditors.Bind(StyledElement.DataContextProperty,new Binding(nameof(SelectionPanelViewModel<Control>.PortProperties)));
        // Selecting a device from the list updates the model's selection and hands keyboard focus
        // back to the canvas.
        var deviceList=Items<DeviceNodeViewModel>("SelectedDevices",node=>{var button=new Button{Content=node.DeviceName,HorizontalAlignment=HorizontalAlignment.Stretch,Margin=new Thickness(0,2)};button.Click+=(_,_)=>{_model.SelectNode(node);_canvas.Focus();};return button;});
        // The fixed label is immediately replaced by the bound LinkActionText.
        var linkButton=Command("Link devices","ToggleLinkCommand");linkButton.Bind(ContentControl.ContentProperty,new Binding(nameof(SelectionPanelViewModel<Control>.LinkActionText)));
        var result=Stack(
            BoundText("Label"),BoundText("SubLabel",true),
            Visible(roomPanel,"HasSelectedRoom"),Visible(connectionPanel,"SelectedConnection"),
            Visible(Section("Selected devices",deviceList,false),"SelectedCount"),
            Visible(Stack(BoundText("ViewOnlyNoticeTitle"),BoundText("ViewOnlyNoticeText",true),
                Visible(Command("Add to my devices","StoreSelectedDeviceCommand"),"CanStoreSelectedDevice"),
                Visible(Command("Upgrade options","OpenUpgradeOptionsCommand"),"ShowUpgradeOptionsLink"),
                Visible(BoundText("StoreDeviceErrorMessage"),"HasStoreDeviceError")),"HasViewOnlyDevices"),
            Visible(Label("These devices use different ecosystems. Some controls may not apply to every device."),
                "ShowCrossEcosystemWarning"),
            Visible(Section("Appearance",controlEditors,false),"ManualNodeProperties.IsVisible"),
            Visible(Section("Inputs and outputs",portEditors,false),"PortProperties.IsVisible"),
            Visible(Stack(BoundText("LinkTechnologyName"),linkButton,Visible(BoundText("LinkErrorMessage"),"HasLinkError")),"CanManageLink"),
            _controls,
            Visible(Command("Remove selected components","RemoveSelectedComponentsCommand"),"SelectedCount"));
        // Setting DataContext here makes every relative path above resolve against the selection
        // panel.
        result.DataContext=panel;
        panel.SelectionControls.CollectionChanged+=ControlsChanged;
        // A synthetic Reset builds rows for controls already present, since the subscription only
        // reports later changes.
        ControlsChanged(null,new(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        return result;
    }

    /// <summary>
    /// The event arguments are ignored: every change triggers a full rebuild of the rows in the
    /// collection's current order.
    /// </summary>
    private void ControlsChanged(object? sender,System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Hosts are emptied first so each control is detached before being placed in a new host
        // below.
        foreach (var host in _controlHosts) { host.Content=null; }
        _controlHosts.Clear();
        _controls.Children.Clear();
        foreach (var control in _model.SelectionPanel.SelectionControls)
        {
            var host=new ContentControl{Content=control,HorizontalContentAlignment=HorizontalAlignment.Stretch};
            _controlHosts.Add(host);
            var up=new Button{Content="↑"};var down=new Button{Content="↓"};
            ToolTip.SetTip(up,"Move control up");ToolTip.SetTip(down,"Move control down");
            // The handlers capture the control rather than its index, so Move looks up its current
            // position at click time.
            up.Click+=(_,_)=>Move(control,-1);down.Click+=(_,_)=>Move(control,1);
            // A six-dot grip receives pointer capture so drags continue outside
            // the row. Release maps its pointer position onto the row
            // under the cursor, then commits the move through the view model.
            var grip=new TextBlock { Text="⋮⋮",FontSize=18,Cursor=new Cursor(StandardCursorType.SizeAll),Padding=new Thickness(8,4) };
            ToolTip.SetTip(grip,"Drag to reorder this control");
            // Each row keeps its own drag flag in this closure.
            bool dragging=false;
            // Only the left button starts a drag; capturing the pointer keeps the release event
            // coming to this grip even outside the row.
            grip.PointerPressed+=(_,args)=>{if(!args.GetCurrentPoint(grip).Properties.IsLeftButtonPressed) return;dragging=true;args.Pointer.Capture(grip);args.Handled=true;};
            // The release point is taken relative to _controls, whose children's Bounds share that
            // coordinate space, so the containing row gives the target index. Rows match
            // SelectionControls order, so dragging the control at index 1 onto row 3 calls Move
            // with 2; releasing outside every row yields -1 and nothing moves.
            grip.PointerReleased+=(_,args)=>{if(!dragging) return;dragging=false;var position=args.GetPosition(_controls);args.Pointer.Capture(null);var target=_controls.Children.ToList().FindIndex(row=>row.Bounds.Contains(position));var source=_model.SelectionPanel.SelectionControls.IndexOf(control);if(target>=0&&source>=0) Move(control,target-source);args.Handled=true;};
            // Losing capture ends the drag so a later release is ignored.
            grip.PointerCaptureLost+=(_,_)=>dragging=false;
            var header=new Grid { ColumnDefinitions=new("*,Auto") };header.Children.Add(grip);
            var buttons=Buttons(up,down);Grid.SetColumn(buttons,1);header.Children.Add(buttons);
            _controls.Children.Add(Stack(header,host));
        }
    }
    /// <summary>
    /// Moves by a signed offset and ignores moves off either end: from 0 with -1 gives -1 and
    /// returns. The collection is reordered first, then the same indices are passed to
    /// CommitSelectionControlMove.
    /// </summary>
    private void Move(Control control,int direction)
    {
        var controls=_model.SelectionPanel.SelectionControls;
        var from=controls.IndexOf(control);var to=from+direction;if(from<0||to<0||to>=controls.Count){return;}
        controls.Move(from,to);_model.SelectionPanel.CommitSelectionControlMove(from,to);
    }
    /// <summary>
    /// Unsubscribes the handler added in Inspector and detaches every hosted control from its
    /// wrapper.
    /// </summary>
    public void Dispose()
    {
        _model.SelectionPanel.SelectionControls.CollectionChanged-=ControlsChanged;
        foreach(var host in _controlHosts){host.Content=null;}
    }
    /// <summary>
    /// The button starts with title as content, then gets a two-line stack of title and subtitle,
    /// stretched and left-aligned.
    /// </summary>
    internal static Control SelectionButton(string title,string subtitle,string command)
    {
        var row=Command(title,command);row.Content=Stack(Label(title),Label(subtitle));
        row.HorizontalAlignment=HorizontalAlignment.Stretch;row.HorizontalContentAlignment=HorizontalAlignment.Left;row.Margin=new Thickness(0,3);return row;
    }
}
