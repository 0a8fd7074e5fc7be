/*
 * Shows the planned personal-detail removals for a metadata batch and writes cleaned copies of the
 * photos to a folder the user picks. The constructor builds the whole layout in code: a change
 * grid, a side panel with a preview and the included photos, and a footer with the destination,
 * save and cancel controls. Picking a folder enables saving. SaveClick then runs
 * MetadataCopyExport.ExportAsync on a background task, sending progress to both the status text
 * and the session. One shared CancellationTokenSource lets the cancel button and window closing
 * stop the export. The working and finished flags block re-entry, hold the window open during an
 * export, and turn Save into a Done button after success.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using RenameAndReorder.Core;

namespace RenameAndReorder;

public sealed class MetadataCopyExportWindow : Window{
 private readonly LibrarySession session;
 private readonly MetadataBatch batch;
 /// <summary>
 /// Optional subset of photos to export; it is handed unchanged to SelectedEntries and ExportAsync,
 /// and preview lookup falls back to the session's assets when it is null or has no match.
 /// </summary>
 private readonly IReadOnlyList<PhotoAsset>? targets;
 private readonly TextBox destination=new(){IsReadOnly=true};
 private readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap};
 /// <summary>
 /// Stays collapsed until an export returns at least one completed path.
 /// </summary>
 private readonly TextBox completedPaths=new(){IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.NoWrap,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MaxHeight=110,Visibility=Visibility.Collapsed};
 private readonly Button save=new(){Content="Save cleaned copies  →",IsEnabled=false},choose=new(){Content="Choose folder…"},cancel=new(){Content="Cancel export",Visibility=Visibility.Collapsed};
 private CancellationTokenSource? cancellation;
 /// <summary>
 /// working is true only while SaveClick awaits the export; finished becomes true only after a
 /// successful export, after which Save closes the window.
 /// </summary>
 private bool working,finished;
 public MetadataCopyExportWindow(LibrarySession session,MetadataBatch batch,IReadOnlyList<PhotoAsset>? exportTargets=null){
  this.session=session;this.batch=batch;targets=exportTargets;
  // Computed once and reused for the count, the included list and the index lookup in
  // included.SelectionChanged, so its order must match that list's items.
  var entries=RenameAndReorder.Core.MetadataCopyExport.SelectedEntries(batch,targets);
  Title="Review cleaned copies · Photo Time Fixer";Width=1150;Height=820;MinWidth=870;MinHeight=620;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  var dock=new DockPanel{Margin=new Thickness(26)};
  var header=new StackPanel{Margin=new Thickness(0,0,0,18)};
  header.Children.Add(new TextBlock{Text="Clean copies. Originals kept intact.",FontSize=27,FontWeight=FontWeights.SemiBold});
  header.Children.Add(ToolUi.Note($"{entries.Count:N0} new photo copies · personal details will be removed from {batch.Entries.Count:N0}.\nYour originals stay unchanged. Existing files in the chosen folder are never replaced."));
  header.Children.Add(ToolUi.Note("Pictures and filenames may still reveal personal information. Only the supported details shown below are removed."));
  if(batch.Warnings.Length>0)header.Children.Add(ToolUi.Note("Please review: "+batch.Warnings));
  DockPanel.SetDock(header,Dock.Top);dock.Children.Add(header);
  var footer=new StackPanel{Margin=new Thickness(0,18,0,0)};
  var row=new DockPanel();choose.Margin=new Thickness(10,0,0,0);DockPanel.SetDock(choose,Dock.Right);choose.Click+=ChooseClick;row.Children.Add(choose);AutomationProperties.SetName(destination,"Destination for cleaned photo copies");row.Children.Add(destination);footer.Children.Add(row);
  // The cancel button only requests cancellation; completed copies are reported once ExportAsync
  // returns, and disabling the button stops repeated requests.
  var actions=new DockPanel{Margin=new Thickness(0,12,0,0)};save.Style=(Style)FindResource("PrimaryButton");save.Click+=SaveClick;DockPanel.SetDock(save,Dock.Right);actions.Children.Add(save);cancel.Margin=new Thickness(0,0,10,0);cancel.Click+=(_,_)=>{cancellation?.Cancel();cancel.IsEnabled=false;status.Text="Cancelling export. Completed copies will be kept and listed.";};DockPanel.SetDock(cancel,Dock.Right);actions.Children.Add(cancel);status.Text="Choose a destination, then save the reviewed copies.";status.Margin=new Thickness(0,0,15,0);actions.Children.Add(status);footer.Children.Add(actions);
  completedPaths.Margin=new Thickness(0,12,0,0);AutomationProperties.SetName(completedPaths,"Copies saved during this export");footer.Children.Add(completedPaths);
  DockPanel.SetDock(footer,Dock.Bottom);dock.Children.Add(footer);
  var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(230)});
  var changes=new DataGrid{ItemsSource=batch.Changes,AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,HeadersVisibility=DataGridHeadersVisibility.Column,SelectionMode=DataGridSelectionMode.Single};
  changes.Columns.Add(new DataGridTextColumn{Header="PHOTO",Binding=new System.Windows.Data.Binding(nameof(MetadataChange.FileName)),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
changes.Columns.Add(new DataGridTextColumn{Header="DETAIL",Binding=new System.Windows.Data.Binding(nameof(MetadataChange.Key)){Converter=new PhotoDetailLabelConverter()},Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
  changes.Columns.Add(new DataGridTextColumn{Header="BEFORE",Binding=new System.Windows.Data.Binding(nameof(MetadataChange.Before)),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
  changes.Columns.Add(new DataGridTextColumn{Header="AFTER",Binding=new System.Windows.Data.Binding(nameof(MetadataChange.After)),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
  grid.Children.Add(changes);
  var display=new StackPanel{Margin=new Thickness(18,0,0,0)};
  var image=new ImagePreview{Height=195};var filename=ToolUi.Note("");var included=new ListBox{ItemsSource=entries.Select(e=>System.IO.Path.GetFileName(e.Path)).ToArray(),MaxHeight=160,Margin=new Thickness(0,10,0,0)};
  display.Children.Add(image);display.Children.Add(filename);display.Children.Add(new TextBlock{Text="PHOTOS INCLUDED",FontSize=10,FontWeight=FontWeights.SemiBold});display.Children.Add(included);
  var moreTechnical=new StackPanel();moreTechnical.Children.Add(ToolUi.Note($"{batch.UnchangedEntries.Count:N0} photos already have none of these details and will be copied as they are. Photos with duplicate filenames need separate folders."));moreTechnical.Children.Add(ToolUi.Note("Some unsupported details, hidden camera information and information inside saved previews can remain. Camera model, picture orientation and colour profiles are kept."));
  var show=new CheckBox{Content="Show technical field names"};moreTechnical.Children.Add(show);display.Children.Add(ToolUi.MoreOptions("More details",moreTechnical));
  // Added after the other columns so it appears last, and hidden until the checkbox below is
  // ticked.
  var keyColumn=new DataGridTextColumn{Header="TECHNICAL NAME",Binding=new System.Windows.Data.Binding(nameof(MetadataChange.Key)),Width=220,Visibility=Visibility.Collapsed};changes.Columns.Add(keyColumn);
  show.Checked+=(_,_)=>keyColumn.Visibility=Visibility.Visible;show.Unchecked+=(_,_)=>keyColumn.Visibility=Visibility.Collapsed;
  // The ScrollViewer is the grid's child, so AtColumn on it is what places the side panel in the
  // 230-pixel column.
  Grid.SetColumn(display,1);grid.Children.Add(new ScrollViewer{Content=display,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}.AtColumn(1));
  void ShowPath(string path){
    // Looks in the export targets first, then in the session's assets; if neither holds the path,
    // the preview gets null.
    image.Photo=targets?.FirstOrDefault(p=>p.Path==path)??session.Assets.FirstOrDefault(p=>p.Path==path);
    filename.Text=System.IO.Path.GetFileName(path);
  }
  changes.SelectionChanged+=(_,_)=>{if(changes.SelectedItem is MetadataChange change)ShowPath(change.Path);};
  // The selected index maps straight into entries because the list items were built from entries
  // in the same order.
  included.SelectionChanged+=(_,_)=>{if(included.SelectedIndex>=0)ShowPath(entries[included.SelectedIndex].Path);};
  // Starts on the first change row; if the batch has no changes, it starts on the first included
  // photo instead.
  if(batch.Changes.Count>0)changes.SelectedIndex=0;else included.SelectedIndex=0;
  dock.Children.Add(grid);Content=dock;
  // Closing during an export is refused and turned into a cancel request, so the user must close
  // again after the export ends.
  Closing+=(_,e)=>{if(working){e.Cancel=true;cancellation?.Cancel();status.Text="Cancelling export. Completed copies will be listed.";}};
 }
 /// <summary>
 /// The destination and the Save button change only when the dialog returns true, so dismissing it
 /// keeps the previous folder.
 /// </summary>
 private void ChooseClick(object sender,RoutedEventArgs e){var dialog=new OpenFolderDialog{Title="Choose a folder for cleaned photo copies",Multiselect=false};if(dialog.ShowDialog(this)==true){destination.Text=dialog.FolderName;save.IsEnabled=true;}}
 private async void SaveClick(object sender,RoutedEventArgs e){
  // After success the same button reads Done, and a click closes the window with a true
  // DialogResult instead of exporting again.
  if(finished){DialogResult=true;return;}
  // Ignores clicks during this window's own export and while the session reports another operation
  // in progress.
  if(working||session.IsBusy)return;
  working=true;save.IsEnabled=choose.IsEnabled=false;cancel.Visibility=Visibility.Visible;cancel.IsEnabled=true;cancellation=new();session.SetBusy(true,"Saving cleaned photo copies…");
  // Progress<T> created here posts its callbacks back to the UI thread, so both updates can touch
  // controls safely.
  var progress=new Progress<string>(message=>{status.Text=message;session.Report(message);});
  try{
   // Folder and token are read on the UI thread before Task.Run, so the background work never
   // reads the TextBox.
   var folder=destination.Text;var token=cancellation.Token;
   var result=await Task.Run(()=>RenameAndReorder.Core.MetadataCopyExport.ExportAsync(batch,folder,targets,progress,token));
   // Paths are appended, adding a separator only when text already exists, so a retry after a
   // cancelled or failed export extends the earlier list.
   if(result.CompletedPaths.Count>0){completedPaths.Visibility=Visibility.Visible;completedPaths.Text+=(completedPaths.Text.Length>0 ? "\n" : "")+string.Join("\n",result.CompletedPaths);}
   // A cancelled or failed export leaves finished false, so the finally block re-enables Choose
   // folder and Save works as a retry.
   finished=result.Succeeded;
   status.Text=result.Succeeded
    ?$"Saved {result.CompletedPaths.Count:N0} reviewed copies. Original photos were not changed."
    :$"{(result.Cancelled?"Export cancelled":"Export stopped")}. {result.CompletedPaths.Count:N0} completed copies were kept and are listed below. Original photos were not changed.\n{result.Error}";
   session.Report(status.Text);
   if(finished)save.Content="Done";
  }catch(Exception ex){
   // An exception from the export shows only its message; finished keeps its previous value and
   // the finally block restores the controls.
   status.Text=ex.Message;
  }
  finally{working=false;session.SetBusy(false);save.IsEnabled=true;choose.IsEnabled=!finished;cancel.Visibility=Visibility.Collapsed;cancellation.Dispose();cancellation=null;}
 }
}

/// <summary>
/// Returns the element so its column can be set inside the expression that adds it to the grid.
/// </summary>
internal static class CopyExportLayout{public static T AtColumn<T>(this T element,int column) where T:UIElement{Grid.SetColumn(element,column);return element;}}
