/*
 * Shows the session's photos as a searchable, multi-select list with a preview, next to task cards
 * that each open a modal tool window on the selected photos. Editing the search text or a session
 * Changed event rebuilds the filtered list and selects its first row. Selection changes and
 * session StateChanged events update the preview, the summary text and which cards are enabled.
 * Each card button keeps its minimum selection count in Tag, and both its click handler and
 * UpdateSelection check that count together with session.IsBusy.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RenameAndReorder.Core;

namespace RenameAndReorder;
public sealed class MetadataToolsView:UserControl
{
    /// <summary>
    /// The actions list collects every card button so UpdateSelection can enable or disable them
    /// all in one pass.
    /// </summary>
    private readonly LibrarySession session;private readonly DataGrid photos;private readonly TextBox search;private readonly ImagePreview preview;private readonly TextBlock selection;private readonly List<Button> actions=[];
    public MetadataToolsView(LibrarySession session)
    {
        this.session=session;
        // Three columns: a fixed 355-unit photo chooser, a 22-unit gap, and a star column that
        // takes the remaining width for the task cards.
        var root=new Grid{ColumnDefinitions={new ColumnDefinition{Width=new GridLength(355)},new ColumnDefinition{Width=new GridLength(22)},new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)}}};
        // The selector gets no Grid.SetColumn, so it sits in column 0. FindResource throws if no
        // "Card" style can be found.
        var chooser=new DockPanel();var selector=new Border{Style=(Style)FindResource("Card"),Padding=new Thickness(16),Child=chooser,Margin=new Thickness(0,0,0,16)};root.Children.Add(selector);
        var choosePanel=new StackPanel();choosePanel.Children.Add(new TextBlock{Text="1  Choose your photos",FontSize=18,FontWeight=FontWeights.SemiBold});choosePanel.Children.Add(ToolUi.Note("Filter by name, camera, or lens. Ctrl/Shift selects a group."));
        search=new TextBox{Margin=new Thickness(0,0,0,10)};AutomationProperties.SetName(search,"Search photos by name, camera, or lens");choosePanel.Children.Add(search);
        // In the DockPanel, the top and bottom panels are added before the grid, so the grid, as
        // the last child, fills the space left between them.
        var allMatches=new Button{Content="Select all matches",Padding=new Thickness(12,6,12,6)};choosePanel.Children.Add(allMatches);DockPanel.SetDock(choosePanel,Dock.Top);chooser.Children.Add(choosePanel);
        var previewPanel=new StackPanel{Margin=new Thickness(0,12,0,0)};preview=new ImagePreview{Height=135};previewPanel.Children.Add(preview);selection=ToolUi.Note("No photos selected");previewPanel.Children.Add(selection);DockPanel.SetDock(previewPanel,Dock.Bottom);chooser.Children.Add(previewPanel);
        // Extended selection mode is what makes the Ctrl/Shift group selection described in the
        // note work.
        photos=new DataGrid{AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,SelectionMode=DataGridSelectionMode.Extended,SelectionUnit=DataGridSelectionUnit.FullRow,RowHeight=42,HeadersVisibility=DataGridHeadersVisibility.Column,Margin=new Thickness(0,12,0,0),EnableRowVirtualization=true};
        photos.Columns.Add(new DataGridTextColumn{Header="PHOTO",Binding=new System.Windows.Data.Binding("FileName"),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});photos.Columns.Add(new DataGridTextColumn{Header="CAMERA",Binding=new System.Windows.Data.Binding("Camera"),Width=110});
        AutomationProperties.SetName(photos,"Photos for this task");chooser.Children.Add(photos);
        var commandsPanel=new StackPanel();commandsPanel.Children.Add(new TextBlock{Text="2  What would you like to do?",FontSize=23,FontWeight=FontWeights.SemiBold});commandsPanel.Children.Add(ToolUi.Note("Start with a common task, or open a group below for more tools. You can review changes before saving."));
        StackPanel cards=new();commandsPanel.Children.Add(cards);
        // The card helper takes a title, a description, the action that opens a tool, and the
        // minimum number of selected photos that tool needs.
        Action<string,string,Action<IReadOnlyList<PhotoAsset>>,int> card=(title,detail,open,minimum)=>
        {
            var header=new StackPanel{HorizontalAlignment=HorizontalAlignment.Left};header.Children.Add(new TextBlock{Text=title,FontSize=16,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap});header.Children.Add(ToolUi.Note(detail));
            var b=new Button{Content=header,HorizontalContentAlignment=HorizontalAlignment.Stretch,Margin=new Thickness(0,0,0,10),Padding=new Thickness(17,15,17,5),Tag=minimum,MinHeight=86};AutomationProperties.SetName(b,title);
            // The click handler checks busy state and selection count again and copies the
            // selection to an array, so the tool gets a fixed list. Any exception from opening the
            // tool is shown as a warning titled with the card's name.
            b.Click+=(_,_)=>{var items=photos.SelectedItems.Cast<PhotoAsset>().ToArray();if(session.IsBusy||items.Length<minimum)return;try{open(items);}catch(Exception ex){MessageBox.Show(Window.GetWindow(this),ex.Message,title,MessageBoxButton.OK,MessageBoxImage.Warning);}};cards.Children.Add(b);actions.Add(b);
        };
        // Setting Owner ties the dialog to the hosting window, and ShowDialog blocks until the
        // user closes it.
        Action<Window> show=window=>{window.Owner=Window.GetWindow(this);window.ShowDialog();};
        card("Fix dates & times","Recover a missing date or correct the day a group of photos was taken.",items=>show(new DateRepairWindow(session,items)),1);
        card("Add or change a location","Give selected photos a location, or use a recorded route.",items=>show(new LocationWindow(session,items)),1);
        card("Make copies for sharing","Remove selected personal details from new copies before sharing.",items=>show(new BatchMetadataWindow(session,items,"privacy")),1);
        // The card lambda captures the cards variable itself, so reassigning it makes every later
        // card call add to this new collapsible group.
        cards=new();commandsPanel.Children.Add(ToolUi.MoreOptions("Compare and reuse photo details",cards));
        // Compare needs a minimum of 2, so its button stays disabled while only one photo is
        // selected.
        card("Compare photos","See what is different about two photos. Select at least two.",items=>show(new MetadataReportWindow(session,items,true)),2);
        card("Copy photo details","Choose one photo and copy its selected details to the others. Select at least two.",items=>show(new BatchMetadataWindow(session,items,"copy")),2);
        card("Captions, credits & keywords","Add a caption or photographer credit, then open more options for keywords and ratings.",items=>show(new CommonMetadataWindow(session,items)),1);
        card("Advanced edits & saved presets","Change individual saved details or reuse a set of changes.",items=>show(new MetadataEditWindow(session,items,false)),1);
        cards=new();commandsPanel.Children.Add(ToolUi.MoreOptions("Reports and other photo apps",cards));
        card("Save a photo details report","Create a printable report or a spreadsheet of your selected photos.",items=>show(new MetadataReportWindow(session,items,false)),1);
        card("Apply details from a report","Load an edited report, choose the details to use, then review the changes.",items=>show(new MetadataImportWindow(session,items)),1);
        card("Photo-info files","Save or read separate files of photo details for use in other editing apps.",items=>show(new SidecarWindow(session,items)),1);
        cards=new();commandsPanel.Children.Add(ToolUi.MoreOptions("Get JPEGs from RAW photos",cards));
        card("Save built-in JPEG previews","Save the camera's ready-made JPEG previews without developing the RAW photos.",items=>show(new PreviewExportWindow(session,items)),1);
        var commandScroller=new ScrollViewer{Content=commandsPanel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};Grid.SetColumn(commandScroller,2);root.Children.Add(commandScroller);
        Content=root;
        search.TextChanged+=(_,_)=>Refresh();photos.SelectionChanged+=(_,_)=>UpdateSelection();allMatches.Click+=(_,_)=>photos.SelectAll();
        // This first Refresh fills the grid, because no event has fired yet when the view is
        // built.
        session.Changed+=(_,_)=>Refresh();session.StateChanged+=(_,_)=>UpdateSelection();Refresh();
    }
    private void Refresh()
    {
        photos.SelectedItems.Clear();
        // The search matches a case-insensitive substring of the file name, camera id and lens
        // joined with spaces. Empty or whitespace-only text matches every asset, so "50mm" matches
        // any photo whose lens contains "50MM".
        photos.ItemsSource=session.Assets.Where(p=>$"{p.FileName} {p.CameraId} {p.Lens}".Contains(search.Text.Trim(),StringComparison.OrdinalIgnoreCase)).ToList();
        // Selecting the first row gives the preview a photo after each refresh. UpdateSelection is
        // also called directly, so the summary updates even when the list is empty.
        if(photos.Items.Count>0)photos.SelectedIndex=0;UpdateSelection();
    }
    private void UpdateSelection()
    {
        // SelectedItem is the first selected row, or null when nothing is selected.
        preview.Photo=photos.SelectedItem as PhotoAsset;
        // N0 adds group separators, so 1234 selected photos read "1,234 selected".
        selection.Text=$"{photos.SelectedItems.Count:N0} selected · {photos.Items.Count:N0} matching photos"+(preview.Photo is null?"\nOpen a photo folder to begin.":"\n"+preview.Photo.FileName);
        // For example, with one photo selected and the session idle, cards needing 1 are enabled
        // and those needing 2 are disabled.
        foreach(var button in actions)button.IsEnabled=!session.IsBusy&&photos.SelectedItems.Count>=(int)button.Tag!;
    }
}
