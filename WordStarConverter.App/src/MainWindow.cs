using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PmdConverter.Purchasing;
using WordStarConverter.App.Properties;
using WordStarConverter.App.Purchasing;
using WordStarConverter.App.Services;
using WpdConverter.Core.Conversion;

namespace WordStarConverter.App;

/// <summary>
/// The converter's main window, code-only WPF: converts WordStar files to the checked formats
/// beside each input, holds unlicensed users to the trial, carries the purchase strip and opens
/// the Conversion Library with Plus.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly WebView2PdfRenderer _pdfRenderer;
    private readonly TextBlock _status = new() { Margin = new Thickness(6), TextWrapping = TextWrapping.Wrap, Text = ConversionLiveStatus.Idle };
    private readonly List<(OutputFormat Format, CheckBox Box)> _formats;
    private readonly Button _convert = new() { Content = "Convert…", Margin = new Thickness(6) };
    private readonly Button _library = new() { Content = "Conversion Library", Margin = new Thickness(6) };
    private readonly Button _hide = new() { Content = "Hide", Margin = new Thickness(6) };
    private readonly StackPanel _strip = new() { Orientation = Orientation.Horizontal };

    public MainWindow()
    {
        (Title, Width, Height) = ("WordStar Converter", 640, 260);
        _pdfRenderer = new WebView2PdfRenderer(Dispatcher, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            App.Product.StorageBaseName,
            "WebView2",
            "Pdf"));
        Closed += (_, _) => _pdfRenderer.Dispose();

        // Auto only stands for DOCX, so it gets no box of its own.
        _formats = Enum.GetValues<OutputFormat>()
            .Where(f => f != OutputFormat.Auto && WordStarFormatConverter.SupportsDirectOutput(f))
            .Select(f => (f, new CheckBox { Content = FormatName(f), IsChecked = f == OutputFormat.Docx, Margin = new Thickness(6) }))
            .ToList();
        var formatPanel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (_, box) in _formats)
            formatPanel.Children.Add(box);

        _convert.Click += async (_, _) => await ConvertAsync();
        _library.Click += (_, _) => App.CreateConversionLibrary().Show();
        var buy = new Button { Content = "Buy…", Margin = new Thickness(6) };
        buy.Click += (_, _) => PurchaseDialogs.ShowCheckout(this);
        var enterKey = new Button { Content = "Enter licence key…", Margin = new Thickness(6) };
        enterKey.Click += (_, _) =>
        {
            PurchaseDialogs.ShowLicenseKeyDialog(this);
            FollowLicenseState();
        };
        _hide.Click += (_, _) =>
        {
            PurchaseChromeSettings.IsCollapsed = true;
            FollowLicenseState();
        };
        _strip.Children.Add(buy);
        _strip.Children.Add(enterKey);
        _strip.Children.Add(_hide);

        Content = new StackPanel
        {
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Children = { _convert, _library } },
                formatPanel,
                _status,
                _strip,
            },
        };
        FollowLicenseState();
    }

    private static string FormatName(OutputFormat format) =>
        format == OutputFormat.Markdown ? "Markdown" : format.GetExtension().TrimStart('.').ToUpperInvariant();

    /// <summary>The purchase strip and the library button follow the licences.</summary>
    private void FollowLicenseState()
    {
        _strip.Visibility = PurchaseChromeSettings.ShouldHideUnentitledMarketing ? Visibility.Collapsed : Visibility.Visible;
        _hide.Visibility = PurchaseChromeSettings.CanCollapse ? Visibility.Visible : Visibility.Collapsed;
        _library.IsEnabled = App.HasPlusEntitlement;
    }

    private async Task ConvertAsync()
    {
        var dialog = new OpenFileDialog { Title = "Convert WordStar files", Multiselect = true };
        if (dialog.ShowDialog(this) != true)
            return;

        var formats = _formats.Where(f => f.Box.IsChecked == true).Select(f => f.Format).ToList();
        // What was skipped or failed is kept, so the last status still tells of every file.
        var notes = new List<string>();
        var converted = 0;
        _convert.IsEnabled = false;
        try
        {
            foreach (var input in dialog.FileNames)
            {
                var name = Path.GetFileName(input);
                if (!WordStarFormatConverter.SniffIsWordStar(input) && !WordStarFormatConverter.IsWordStarExtension(input))
                {
                    notes.Add($"{name}: not a WordStar file, skipped.");
                    continue;
                }

                var outputs = new List<(OutputFormat Format, string OutputPath)>();
                foreach (var format in formats)
                {
                    var output = Path.ChangeExtension(input, format.GetExtension());
                    if (ConversionOutputFreshness.IsOutputUpToDate(input, output))
                        notes.Add($"{Path.GetFileName(output)}: {ConversionOutputFreshness.UpToDateSkipReason}");
                    else
                        outputs.Add((format, output));
                }

                // Every output current: nothing to do. With no format checked, the core reports it.
                if (formats.Count > 0 && outputs.Count == 0)
                    continue;

                if (!App.HasStandardEntitlement && Settings.Default.TrialFilesConverted >= App.LicenseManager.TrialFileLimit)
                {
                    notes.Add($"The trial's {App.LicenseManager.TrialFileLimit} files are used: enter a licence key to convert more.");
                    break;
                }

                var names = outputs.Select(o => FormatName(o.Format)).ToList();
                _status.Text = $"{name}: {ConversionLiveStatus.Starting(outputs.Count)}";
                var result = await WordStarFormatConverter.ConvertManyAsync(
                    input,
                    outputs,
                    _pdfRenderer,
                    onNativeFormatWritten: (done, total) =>
                    {
                        if (done < total)
                            Dispatcher.InvokeAsync(() => _status.Text = $"{name}: {ConversionLiveStatus.ForCurrentFormat(names, done, "")}");
                    });
                if (!result.Success)
                {
                    notes.Add($"{name}: {ConversionLiveStatus.Failed()}: {result.Error}");
                    continue;
                }

                converted++;
                Settings.Default.TrialFilesConverted++;
                Settings.Default.Save();
            }
        }
        finally
        {
            _convert.IsEnabled = true;
        }

        _status.Text = string.Join(Environment.NewLine, notes.Prepend(ConversionLiveStatus.Completed(converted)));
    }
}
