/*
 * Prints HTML to PDF by writing it to a temp file, loading that file in a lazily created WebView2
 * controller on the UI thread, and calling PrintToPdfAsync with the page setup. RenderAsync runs
 * one export at a time, marshals the work onto the dispatcher, and tears the controller and host
 * down after a false result or an exception. The next call then rebuilds them. If controller
 * creation throws, the instance stays marked as failed and later renders return false.
 */
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using PmdConverter.Purchasing;
using WpdConverter.Core.Conversion;

namespace WordStarConverter.App.Services;

/// <summary>
/// Renders HTML to PDF via WebView2's CoreWebView2.PrintToPdfAsync.
/// The hidden host window is a WS_POPUP parked off-screen, since
/// CoreWebView2 needs an HWND for its controller.
/// </summary>
public sealed class WebView2PdfRenderer : IHtmlToPdfRenderer, IDisposable
{
    private const int WsPopup = unchecked((int)0x80000000);
    private const int HostWidth = 1280;
    private const int HostHeight = 1660;

    private readonly Dispatcher _dispatcher;
    private readonly string _userDataFolder;
    /// <summary>
    /// Allows one render at a time, because every render shares the single controller and its
    /// navigation event.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private HwndSource? _host;
    private CoreWebView2Controller? _controller;
    /// <summary>
    /// Never cleared once set: IsAvailable reports false and EnsureCoreAsync returns null for the
    /// life of this instance, even after a reset.
    /// </summary>
    private bool _initializationFailed;
    private bool _disposed;

    /// <param name="dispatcher">The UI thread's dispatcher.
    /// CoreWebView2 controller APIs are STA-bound, so every call
    /// into this renderer is marshaled onto this dispatcher.</param>
    public WebView2PdfRenderer(Dispatcher dispatcher, string userDataFolder)
    {
        _dispatcher = dispatcher;
        _userDataFolder = userDataFolder;
    }

    /// <summary>Runtime probe only — creation may still fail independently.</summary>
    public bool IsAvailable => !_initializationFailed && WebView2RuntimeLocator.IsAnyRuntimeAvailable();

    public async Task<bool> RenderAsync(
        string html,
        string outputPath,
        PdfPageSetup pageSetup,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Creates the output folder first; a bare file name has no directory part, so nothing
            // is created.
            var directory = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // InvokeAsync yields an operation that wraps the inner Task<bool>, and Unwrap makes
            // the await cover the whole print rather than just its start. Send priority runs it
            // ahead of other queued UI work.
            var completed = await _dispatcher
                .InvokeAsync(() => RenderOnUiThreadAsync(html, outputPath, pageSetup, cancellationToken), DispatcherPriority.Send, cancellationToken)
                .Task
                .Unwrap()
                .ConfigureAwait(false);

            if (!completed)
            {
                await ResetCoreAsync().ConfigureAwait(false);
            }

            return completed;
        }
        catch
        {
            // Any exception, cancellation included, also resets the controller before it is
            // rethrown, so a half-finished navigation cannot carry into the next export.
            await ResetCoreAsync().ConfigureAwait(false);
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// After a failed or cancelled render, tears down the controller and host on the
    /// UI thread without disposing this renderer, so the next export starts fresh.
    /// </summary>
    private async Task ResetCoreAsync()
    {
        // Nothing to tear down once disposed, or when neither a controller nor a host was ever
        // created.
        if (_disposed || (_controller is null && _host is null))
            return;

        try
        {
            if (_dispatcher.CheckAccess())
                CloseHost();
            else
                await _dispatcher.InvokeAsync(CloseHost).Task.ConfigureAwait(false);
        }
        catch
        {
            // If closing fails, the references are still dropped so that EnsureCoreAsync builds
            // new ones.
            _controller = null;
            _host = null;
        }
    }

    private async Task<bool> RenderOnUiThreadAsync(
        string html,
        string outputPath,
        PdfPageSetup pageSetup,
        CancellationToken cancellationToken)
    {
        var core = await EnsureCoreAsync().ConfigureAwait(true);
        if (core is null)
            return false;

        // A fresh GUID name per render keeps temp files from colliding; the file is written as
        // UTF-8 without a BOM and loaded through its file URI.
        var tempHtml = Path.Combine(Path.GetTempPath(), $"amipro-pdf-{Guid.NewGuid():N}.html");
        try
        {
            await File.WriteAllTextAsync(tempHtml, html, new System.Text.UTF8Encoding(false), cancellationToken).ConfigureAwait(true);
            // A failed navigation returns false, and RenderAsync then resets the core.
            if (!await NavigateAsync(core, new Uri(tempHtml).AbsoluteUri, cancellationToken).ConfigureAwait(true))
                return false;

            // Let the layout settle before printing.
            await Task.Delay(200, cancellationToken).ConfigureAwait(true);

            var printSettings = core.Environment.CreatePrintSettings();
            printSettings.PageWidth = pageSetup.PageWidthInches;
            printSettings.PageHeight = pageSetup.PageHeightInches;
            printSettings.MarginLeft = pageSetup.MarginLeftInches;
            printSettings.MarginRight = pageSetup.MarginRightInches;
            printSettings.MarginTop = pageSetup.MarginTopInches;
            printSettings.MarginBottom = pageSetup.MarginBottomInches;
            // Backgrounds are printed and the browser's own header and footer are turned off, so
            // the PDF holds only the document content.
            printSettings.ShouldPrintBackgrounds = true;
            printSettings.ShouldPrintHeaderAndFooter = false;

            return await core.PrintToPdfAsync(outputPath, printSettings).ConfigureAwait(true);
        }
        finally
        {
            try { if (File.Exists(tempHtml)) File.Delete(tempHtml); } catch { /* ignore */ }
        }
    }

    private async Task<CoreWebView2?> EnsureCoreAsync()
    {
        // Stay on the UI thread after each await: the controller and host belong there.
        if (_initializationFailed)
            return null;

        // Reuses the live controller's core; after a reset clears _controller this is null, and a
        // new controller is created.
        var existing = _controller?.CoreWebView2;
        if (existing is not null)
            return existing;

        try
        {
            if (_host is null)
            {
                // Off-screen WS_POPUP host window for the WebView2 controller.
                _host = new HwndSource(
                    new HwndSourceParameters("WordStarConverter.PdfRenderer")
                    {
                        WindowStyle = WsPopup,
                        PositionX = -32000,
                        PositionY = -32000,
                        Width = HostWidth,
                        Height = HostHeight
                    });
            }

            var environment = await WebView2RuntimeLocator
                .CreateEnvironmentAsync(_userDataFolder)
                .ConfigureAwait(true);
            _controller = await environment
                .CreateCoreWebView2ControllerAsync(_host.Handle)
                .ConfigureAwait(true);
            _controller.Bounds = new Rectangle(0, 0, HostWidth, HostHeight);
            _controller.IsVisible = true;
            return _controller.CoreWebView2;
        }
        catch
        {
            // A host created above is left in _host; the null result makes RenderAsync reset, and
            // that reset disposes the host.
            _initializationFailed = true;
            return null;
        }
    }

    private async Task<bool> NavigateAsync(CoreWebView2 core, string uri, CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // event callback or the cancellation callback.
        var completion = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                core.NavigationCompleted -= Handler;
            }
            catch
            {
                /* ignore */
            }
            // The handler removes itself and reports whether navigation succeeded; TrySetResult
            // makes a late event after cancellation harmless.
            completion.TrySetResult(e.IsSuccess);
        }

        core.NavigationCompleted += Handler;
        using var registration = cancellationToken.Register(() =>
        {
            try
            {
                completion.TrySetCanceled(cancellationToken);
            }
            catch
            {
                /* ignore */
            }
        });
        try
        {
            // Cancellation propagates as OperationCanceledException, so RenderAsync resets and
            // rethrows; any other exception becomes false.
            core.Navigate(uri);
            return await completion.Task.ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // COM/WebView2 can throw; treat as failed and rebuild next export.
            return false;
        }
        finally
        {
            // Unsubscribes again in case the event never fired, for example after cancellation or
            // a throw from Navigate.
            await UnsubscribeNavigationCompletedAsync(core, Handler).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Drop NavigationCompleted after export, on the UI thread.
    /// </summary>
    private async Task UnsubscribeNavigationCompletedAsync(
        CoreWebView2 core,
        EventHandler<CoreWebView2NavigationCompletedEventArgs> handler)
    {
        try
        {
            if (_dispatcher.CheckAccess())
            {
                try { core.NavigationCompleted -= handler; } catch { /* ignore */ }
                return;
            }

            await _dispatcher
                .InvokeAsync(() => { try { core.NavigationCompleted -= handler; } catch { /* ignore */ } })
                .Task
                .ConfigureAwait(true);
        }
        catch
        {
            /* ignore */
        }
    }

    public void Dispose()
    {
        // _disposed is set first, so later RenderAsync calls throw ObjectDisposedException and
        // ResetCoreAsync does nothing.
        if (_disposed) return;
        _disposed = true;
        _gate.Dispose();

        if (_controller is null && _host is null) return;
        // From another thread, Invoke blocks until CloseHost has run on the UI thread.
        if (_dispatcher.CheckAccess())
        {
            CloseHost();
        }
        else
        {
            _dispatcher.Invoke(CloseHost);
        }
    }

    private void CloseHost()
    {
        // The controller is closed before its host window is disposed, and errors in each step are
        // ignored, so both references are always cleared.
        try { _controller?.Close(); }
        catch { /* ignore */ }
        _controller = null;
        try { _host?.Dispose(); }
        catch { /* ignore */ }
        _host = null;
    }
}
