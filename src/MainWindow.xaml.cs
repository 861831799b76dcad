/*
 * Main window that gathers files and folders by drag and drop, lets the user pick a wipe level and
 * a drive, and hands the work to SecureWipeService on a background task. The paths in
 * _selectedPaths and the items in FileListBox are kept in step by index, so every add or remove
 * must touch both. Each wipe runs the same way: a confirm dialog, SetWorkingState(true) to lock
 * the inputs, a new CancellationTokenSource, an awaited Task.Run over the service call, result
 * handling, and finally SetWorkingState(false). Progress comes back through ReportProgress, which
 * moves it onto the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZeroTrace.SecureDeletion;

namespace ZeroTrace;

public partial class MainWindow : Window
{
    /// <summary>
    /// Exists only while a wipe runs. It is created just before Task.Run and disposed and nulled in
    /// finally, so a cancel click outside a run does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Full paths in the same order as FileListBox.Items, which hold only display names, so index i
    /// in one matches index i in the other.
    /// </summary>
    private List<string> _selectedPaths = new List<string>();
    /// <summary>
    /// Indexed by SecurityLevelComboBox.SelectedIndex, so the order must match the three combo
    /// items in the XAML and the mapping in GetSelectedWipeMethod.
    /// </summary>
    private static readonly string[] MethodDescriptions = new[]
    {
        "Snabb radering med ett pass av nollor (0x00). Tillräckligt för de flesta SSD-enheter och vardagligt bruk. Snabbast men lägst säkerhet.",
        "Två pass: först nollor (0x00), sedan slumpmässig data. Bra balans mellan hastighet och säkerhet. Rekommenderas för de flesta användare.",
        "DoD 5220.22-M standard med tre pass: nollor (0x00), ettor (0xFF), och slutligen slumpmässig data. Högsta säkerhetsnivån. Tar längst tid men försvårar dataåterställning avsevärt, särskilt på HDD-enheter."
    };

    public MainWindow()
    {
        InitializeComponent();
        LoadLogo();
        // The drive list is filled once here and rebuilt later only by the refresh button or after
        // a successful free-space wipe.
        RefreshDrives();
    }

    private void LoadLogo()
    {
        // Tries the logo as an application resource first. If that throws, it looks for the file
        // beside the executable and then three folders up, and leaves the image empty if neither
        // exists.
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri("pack://application:,,,/zerotrace.png", UriKind.Absolute);
            bitmap.EndInit();
            LogoImage.Source = bitmap;
        }
        catch
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zerotrace.png");
            if (!File.Exists(path))
            {
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "zerotrace.png");
            }
            if (File.Exists(path))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                LogoImage.Source = bitmap;
            }
        }
    }

    private void SecurityLevelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The XAML sets SelectedIndex during InitializeComponent, before the description TextBlock
        // declared below it is assigned, so the first event can arrive while MethodDescription is
        // still null.
        if (MethodDescription != null && SecurityLevelComboBox.SelectedIndex >= 0)
        {
            MethodDescription.Text = MethodDescriptions[SecurityLevelComboBox.SelectedIndex];
        }
    }

    private void RefreshDrives()
    {
        DriveComboBox.Items.Clear();
        foreach (var drive in DriveInfo.GetDrives())
        {
            // Drives that are not ready are skipped, because reading their label or sizes would
            // throw.
            if (drive.IsReady)
            {
                var label = drive.Name ?? "";
                if (!string.IsNullOrEmpty(drive.VolumeLabel))
                {
                    label += $" ({drive.VolumeLabel})";
                }
                label += $" — {drive.DriveType}, {FormatBytes(drive.AvailableFreeSpace)} ledigt av {FormatBytes(drive.TotalSize)}";
                // Tag keeps the bare root name, which WipeFreeSpaceButton_Click reads back;
                // Content is only for display.
                DriveComboBox.Items.Add(new ComboBoxItem { Content = label, Tag = drive.Name });
            }
        }
        if (DriveComboBox.Items.Count > 0)
        {
            DriveComboBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or TB is reached, then prints at most one
    /// decimal in the current culture. For example, 1536 gives 1.5 KB and 5368709120 gives 5 GB,
    /// while anything past TB stays in TB, such as 2048 TB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len = len / 1024;
        }
        return $"{len:0.#} {sizes[order]}";
    }

    private void RefreshDrives_Click(object sender, RoutedEventArgs e)
    {
        RefreshDrives();
    }

    private WipeMethod GetSelectedWipeMethod()
    {
        // Index order follows the combo items, and -1 (nothing selected) falls back to Fast.
        return SecurityLevelComboBox.SelectedIndex switch
        {
            0 => WipeMethod.Fast,
            1 => WipeMethod.TwoPass,
            2 => WipeMethod.DoD,
            _ => WipeMethod.Fast
        };
    }

    /// <summary>
    /// Also wired to DragOver, so the effect is set again on every move. Only file-drop data gets
    /// the Copy effect and the highlight.
    /// </summary>
    private void DropZone_DragEnter(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            DropZone.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E94560"));
            DropText.Text = "Släpp för att lägga till!";
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
    }

    private void DropZone_DragLeave(object sender, DragEventArgs e)
    {
        // Restores the border and prompt that the XAML starts with; Drop repeats this reset
        // itself.
        DropZone.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F3460"));
        DropText.Text = "Dra och släpp filer eller mappar här";
    }

    private void DropZone_Drop(object sender, DragEventArgs e)
    {
        DropZone.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F3460"));
        DropText.Text = "Dra och släpp filer eller mappar här";

        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            foreach (var path in files)
            {
                // Exact string comparison skips paths already listed, so dropping the same path
                // twice adds it once.
                if (!_selectedPaths.Contains(path))
                {
                    _selectedPaths.Add(path);
                    var displayName = Path.GetFileName(path);
                    if (Directory.Exists(path))
                    {
                        try
                        {
                            // Counts files in all subfolders only for the label. An access error
                            // anywhere below lands in the catch, and the label then leaves out the
                            // count.
                            var fileCount = Directory.GetFiles(path, "*", SearchOption.AllDirectories).Length;
                            displayName += $"  (Mapp — {fileCount} filer)";
                        }
                        catch (Exception)
                        {
                            displayName += "  (Mapp)";
                        }
                    }
                    FileListBox.Items.Add(displayName);
                }
            }
            UpdateDeleteButtonState();
        }
    }

    private void RemoveSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        if (FileListBox.SelectedIndex >= 0)
        {
            // One index removes from both collections, which relies on them staying in step.
            var index = FileListBox.SelectedIndex;
            _selectedPaths.RemoveAt(index);
            FileListBox.Items.RemoveAt(index);
            UpdateDeleteButtonState();
        }
    }

    private void ClearListButton_Click(object sender, RoutedEventArgs e)
    {
        _selectedPaths.Clear();
        FileListBox.Items.Clear();
        UpdateDeleteButtonState();
    }

    private void UpdateDeleteButtonState()
    {
        var hasFiles = _selectedPaths.Count > 0;
        DeleteButton.IsEnabled = hasFiles;
        RemoveSelectedButton.IsEnabled = hasFiles;
        ClearListButton.IsEnabled = hasFiles;
    }

    private void SetWorkingState(bool isWorking)
    {
        // After a run, Delete stays off if the list is empty. Cancel is re-enabled here because
        // CancelButton_Click disables it, and it is shown only while working.
        DeleteButton.IsEnabled = !isWorking && _selectedPaths.Count > 0;
        WipeFreeSpaceButton.IsEnabled = !isWorking;
        // Drops and list edits are blocked while working, because _selectedPaths itself is handed
        // to the service.
        DropZone.AllowDrop = !isWorking;
        RemoveSelectedButton.IsEnabled = !isWorking;
        ClearListButton.IsEnabled = !isWorking;
        SecurityLevelComboBox.IsEnabled = !isWorking;
        CancelButton.Visibility = isWorking ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.IsEnabled = true;
    }

    /// <summary>
    /// This is async void because it is an event handler; failures from the wipe are caught below,
    /// so they do not reach the dispatcher.
    /// </summary>
    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPaths.Count == 0)
        {
            return;
        }

        var result = MessageBox.Show(
            $"Du är på väg att permanent radera {_selectedPaths.Count} objekt.\n\n" +
            "Denna åtgärd KAN INTE ångras.\n\n" +
            "Vill du fortsätta?",
            "Bekräfta Säker Radering",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // The method is read before the controls lock and is captured by value for the task.
        var method = GetSelectedWipeMethod();
        SetWorkingState(true);
        _cts = new CancellationTokenSource();

        try
        {
            // Task.Run unwraps the service task, so the await ends only when the wipe itself
            // finishes. Its exceptions, including cancellation, surface in the catch blocks below.
            await Task.Run(() => SecureWipeService.WipePathsAsync(
                _selectedPaths,
                method,
                ReportProgress,
                _cts.Token));

            StatusText.Text = "Alla filer har raderats säkert!";
            DeletionProgress.Value = 100;
            MessageBox.Show(
                "Alla filer har raderats säkert.",
                "Klart",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // The list is cleared only on success; after a cancel or an error the paths stay so
            // the user can try again.
            _selectedPaths.Clear();
            FileListBox.Items.Clear();
            StatusText.Text = "Klar";
            DeletionProgress.Value = 0;
        }
        catch (OperationCanceledException)
        {
            // Reached when cancellation through the token stops the wipe. Items already wiped are
            // not restored, as the message says.
            StatusText.Text = "Raderingen avbröts av användaren.";
            MessageBox.Show(
                "Raderingen avbröts.\nOBS: Filer som redan raderats kan inte återställas.",
                "Avbruten",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Ett fel uppstod under raderingen:\n" + ex.Message,
                "Fel",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            StatusText.Text = "Ett fel uppstod";
        }
        finally
        {
            // Disposing and clearing the source here makes a late Cancel click a no-op, and
            // SetWorkingState(false) unlocks the controls whatever the outcome.
            _cts?.Dispose();
            _cts = null;
            SetWorkingState(false);
        }
    }

    private async void WipeFreeSpaceButton_Click(object sender, RoutedEventArgs e)
    {
        if (DriveComboBox.SelectedItem is not ComboBoxItem selectedDrive)
        {
            MessageBox.Show(
                "Välj en enhet först.",
                "Ingen enhet vald",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Tag holds the drive.Name stored by RefreshDrives, and a fresh DriveInfo supplies the
        // current free space for the prompt.
        var drivePath = selectedDrive.Tag as string;
        var driveInfo = new DriveInfo(drivePath!);
        long freeSpace;
        try
        {
            freeSpace = driveInfo.AvailableFreeSpace;
        }
        catch (Exception ex)
        {
            // The drive may have been ejected or become not ready since the list was built.
            MessageBox.Show(
                "Enheten kunde inte läsas:\n" + ex.Message,
                "Fel",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        var result = MessageBox.Show(
            $"Du är på väg att skriva över allt ledigt utrymme på {drivePath}\n" +
            $"({FormatBytes(freeSpace)} ledigt)\n\n" +
            "Detta kan ta mycket lång tid beroende på storlek och hastighet.\n" +
            "Inga befintliga filer påverkas.\n\n" +
            "Vill du fortsätta?",
            "Bekräfta Radering av Fritt Utrymme",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        var method = GetSelectedWipeMethod();
        SetWorkingState(true);
        _cts = new CancellationTokenSource();

        try
        {
            await Task.Run(() => SecureWipeService.WipeFreeSpaceAsync(
                drivePath!,
                method,
                ReportProgress,
                _cts.Token));

            StatusText.Text = "Fritt utrymme har raderats säkert!";
            DeletionProgress.Value = 100;
            MessageBox.Show(
                $"Fritt utrymme på {drivePath} har skrivits över.",
                "Klart",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            StatusText.Text = "Klar";
            DeletionProgress.Value = 0;
            // Rebuilt so the listed free space reflects the finished wipe.
            RefreshDrives();
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Radering av fritt utrymme avbröts.";
            MessageBox.Show(
                "Raderingen avbröts.",
                "Avbruten",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Ett fel uppstod:\n" + ex.Message,
                "Fel",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            StatusText.Text = "Ett fel uppstod";
        }
        finally
        {
            _cts?.Dispose();
            _cts = null;
            SetWorkingState(false);
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Only requests cancellation; the task stops when it next observes the token. Disabling
        // the button prevents repeat clicks, and the status text holds until progress or the
        // handler's catch replaces it.
        _cts?.Cancel();
        CancelButton.IsEnabled = false;
        StatusText.Text = "Avbryter...";
    }

    private void ManualButton_Click(object sender, RoutedEventArgs e)
    {
        var manual = new ManualWindow { Owner = this };
        manual.ShowDialog();
    }

    /// <summary>
    /// Passed to the service as its progress callback and may run on the Task.Run worker thread, so
    /// updates go through Dispatcher.Invoke. Invoke is synchronous, so the caller waits until the
    /// bar and text are set.
    /// </summary>
    private void ReportProgress(int percentage, string currentFile)
    {
        Dispatcher.Invoke(() =>
        {
            DeletionProgress.Value = percentage;
            StatusText.Text = "Raderar: " + currentFile + "...";
        });
    }
}
