/*
 * Shows a pending metadata batch as a read-only grid of per-photo detail changes, with a side
 * panel that previews the selected photo, and lets the user apply or abandon it. Applying runs the
 * batch's transaction off the UI thread, reports progress into the footer and the session, reloads
 * the session and closes the dialog with a true result. The applying flag links the apply handler
 * to the closing handler, so the window cannot close mid-apply. Closing while the batch is still
 * in the "Preview ready" state discards the preview.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RenameAndReorder.Core;

namespace RenameAndReorder;

public sealed class ReviewWindow:Window
{
    /// <summary>
    /// applying is true only while ApplyClick runs; OnClosing reads it to refuse closing.
    /// </summary>
    LibrarySession session;MetadataBatch batch;Button apply;TextBlock status;bool applying;
    public ReviewWindow(LibrarySession session,MetadataBatch batch)
    {
        // The header pluralises its counts and adds the amber notes line only when batch.Warnings
        // is non-empty.
        this.session=session;this.batch=batch;Title="Review changes · Photo Time Fixer";Width=1120;Height=740;MinWidth=820;MinHeight=560;WindowStartupLocation=WindowStartupLocation.CenterOwner;var root=new DockPanel{Margin=new Thickness(26)};var header=new StackPanel{Margin=new Thickness(0,0,0,18)};header.Children.Add(new TextBlock{Text="A final look before you apply.",FontSize=27,FontWeight=FontWeights.SemiBold});header.Children.Add(new TextBlock{Text=$"{batch.Count:N0} {(batch.Count==1?"photo":"photos")} · {batch.Changes.Count:N0} {(batch.Changes.Count==1?"detail change":"detail changes")} · {batch.Unchanged:N0} unchanged photos skipped",Margin=new Thickness(0,9,0,0)});header.Children.Add(new TextBlock{Text="This preview was read from edited copies. Original files have not been changed. Verified originals are retained for restore.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0),Style=(Style)FindResource("Caption")});if(batch.Warnings.Length>0)header.Children.Add(new TextBlock{Text="Notes: "+batch.Warnings,TextWrapping=TextWrapping.Wrap,MaxHeight=70,Margin=new Thickness(0,10,0,0),Foreground=Brushes.DarkGoldenrod});DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
        var footer=new DockPanel{Margin=new Thickness(0,18,0,0)};DockPanel.SetDock(footer,Dock.Bottom);
        // The apply button starts disabled for an empty batch, so ApplyClick never runs with zero
        // photos.
        DockPanel.SetDock(apply=new Button{Content=$"Apply to {batch.Count:N0} {(batch.Count==1?"photo":"photos")}  →",Style=(Style)FindResource("PrimaryButton"),Padding=new Thickness(22,11,22,11),IsEnabled=batch.Count>0},Dock.Right);apply.Click+=ApplyClick;footer.Children.Add(apply);status=new TextBlock{Text="Original backups stay in a hidden folder beside your photos.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,20,0)};footer.Children.Add(status);root.Children.Add(footer);
        var body=new Grid();body.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});body.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(220)});
        var changes=new DataGrid{ItemsSource=batch.Changes,AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,HeadersVisibility=DataGridHeadersVisibility.Column,Background=Brushes.White,BorderThickness=new Thickness(0),SelectionMode=DataGridSelectionMode.Single};
        changes.Columns.Add(new DataGridTextColumn{Header="PHOTO",Binding=new Binding("FileName"),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});changes.Columns.Add(new DataGridTextColumn{Header="DETAIL",Binding=new Binding("Key"){Converter=new PhotoDetailLabelConverter()},Width=new DataGridLength(1,DataGridLengthUnitType.Star)});changes.Columns.Add(new DataGridTextColumn{Header="BEFORE",Binding=new Binding("Before"),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});changes.Columns.Add(new DataGridTextColumn{Header="AFTER",Binding=new Binding("After"),Width=new DataGridLength(1,DataGridLengthUnitType.Star)});body.Children.Add(changes);
        var side=new StackPanel{Margin=new Thickness(16,0,0,0)};var preview=new ImagePreview{Height=190};side.Children.Add(preview);var name=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,0)};side.Children.Add(name);var technical=new TextBlock{TextWrapping=TextWrapping.Wrap};var help=ToolUi.MoreOptions("Technical field name",technical);var details=new TextBlock{Margin=new Thickness(0,10,0,0),TextWrapping=TextWrapping.Wrap,Style=(Style)FindResource("Caption")};side.Children.Add(details);side.Children.Add(help);var scroll=new ScrollViewer{Content=side,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};Grid.SetColumn(scroll,1);body.Children.Add(scroll);
        // The photo is matched by Path with FirstOrDefault, so the preview gets null when no
        // session asset matches. Selecting row 0 fills the side panel as soon as the window opens.
        changes.SelectionChanged+=(_,_)=>{if(changes.SelectedItem is MetadataChange c){preview.Photo=session.Assets.FirstOrDefault(p=>p.Path==c.Path);name.Text=c.FileName;technical.Text=c.Key;details.Text=$"{PhotoDetailLabelConverter.Name(c.Key)}\n\nBefore\n{c.Before}\n\nAfter\n{c.After}";}};if(batch.Changes.Count>0)changes.SelectedIndex=0;
        root.Children.Add(body);Content=root;
        // Handling Closing covers the title-bar close as well as the DialogResult close.
        Closing+=OnClosing;
    }
    /// <summary>
    /// As an async void event handler, it must catch its own failures, which is why the whole body
    /// sits inside try/catch.
    /// </summary>
    async void ApplyClick(object sender,RoutedEventArgs e)
    {
        // Progress<string> is created on the UI thread, so its callback updates status there even
        // though reports come from the worker thread.
        applying=true;apply.IsEnabled=false;session.SetBusy(true,"Applying detail changes…");var progress=new Progress<string>(s=>{status.Text=s;session.Report(s);});
        try
        {
            // Task.Run keeps the apply work off the UI thread so the window stays responsive.
            await Task.Run(()=>session.Transactions.ApplyAsync(batch,progress));
            ImagePreview.ClearCache();
            // A reload failure is reported but not rethrown, so it does not reach the outer catch;
            // the edits already stand, and the dialog still closes as a success.
            try{await session.ReloadAsync(null,null);}catch(Exception ex)
            {MessageBox.Show(this,"The edits were saved successfully, but the photo list could not refresh. Reopen the folder to refresh it.\n\n"+ex.Message,"Changes saved",MessageBoxButton.OK,MessageBoxImage.Information);}
            // applying must be cleared before DialogResult is set, because setting it closes the
            // window and OnClosing would otherwise cancel the close.
            session.Report($"Updated {batch.Count:N0} photos. Originals are available in History & restore.");applying=false;DialogResult=true;
        }
        catch(Exception ex){status.Text=ex.Message;MessageBox.Show(this,ex.Message,"Photo Time Fixer",MessageBoxButton.OK,MessageBoxImage.Warning);apply.IsEnabled=batch.State=="Preview ready";}
        finally{applying=false;session.SetBusy(false,null);}
    }
    void OnClosing(object?sender,CancelEventArgs e)
    {
        // Cancelling here keeps the window open until the apply finishes.
        if(applying){e.Cancel=true;return;}
        // The batch is discarded only while its state is still "Preview ready". A cleanup failure
        // is shown to the user but does not stop the window from closing.
        if(batch.State=="Preview ready")try{session.Transactions.Discard(batch);session.Report("Preview closed. Original photos were not changed.");}catch(Exception ex){MessageBox.Show(this,"The unused preview could not be cleaned up: "+ex.Message);}
    }
}
