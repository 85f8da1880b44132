/*
 * Shows a borderless, draggable window that runs an update through UpdateLogic and turns its
 * reports into progress, success or failure views. The constructor builds every control in code
 * and starts the update only after the window has loaded. Each progress report is moved onto the
 * UI thread, where it either advances the status text and bar or switches to the error view. A
 * successful run shows the installed file's version and closes the window three seconds later. A
 * failure offers Retry, which resets the view and starts a fresh update, until the retry limit is
 * reached; after that the button can only close the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using LorraTro.Models;
using Serilog;

namespace LorraTro;

public class UpdaterWindow : Window
{
    private readonly string _installerPath;
    private readonly string _appPath;
    /// <summary>
    /// Optional id of the running application process, passed through to UpdateLogic together with
    /// the wait timeout.
    /// </summary>
    private readonly int? _originalProcessId;
    private readonly TimeSpan _processWaitTimeout;
    private Grid _mainGrid = null!;
    private TextBlock _titleText = null!;
    private TextBlock _statusText = null!;
    private ProgressBar _progressBar = null!;
    private Border _progressContainer = null!;
    private Button _actionButton = null!;
    private TextBlock _errorMessageText = null!;
    private Border _errorContainer = null!;
    private TextBlock _supportText = null!;
    /// <summary>
    /// Replaced by a new instance on every call to StartUpdateProcessAsync, so each retry runs with
    /// fresh update state.
    /// </summary>
    private UpdateLogic _updateLogic = null!;
    /// <summary>
    /// Holds the single handler attached to the action button, so it can be detached before a new
    /// one is added; otherwise one click could run both Retry and Close.
    /// </summary>
    private RoutedEventHandler? _actionButtonClickHandler;
    /// <summary>
    /// Counts Retry clicks across the window's lifetime and is never reset. With MaxRetryAttempts
    /// at 2, failures at counts 0 and 1 offer Retry, and the third failure offers only Close.
    /// </summary>
    private int _retryCount = 0;
    private const int MaxRetryAttempts = 2;

    /// <summary>
    /// Shared by the progress indicator and the action button background.
    /// </summary>
    private static readonly Color AccentColor = Color.FromRgb(0x21, 0x38, 0xFF);

    public UpdaterWindow(string installerPath, string appPath, int? originalProcessId, TimeSpan processWaitTimeout)
    {
        _installerPath = installerPath;
        _appPath = appPath;
        _originalProcessId = originalProcessId;
        _processWaitTimeout = processWaitTimeout;

        // The window properties must be set before BuildUI assigns Content, and Loaded is hooked
        // last so the update cannot report progress before the controls exist.
        InitializeWindow();
        BuildUI();

        // Start update process after window loads
        Loaded += async (s, e) => await StartUpdateProcessAsync();
    }

    private void InitializeWindow()
    {
        Title = "LorraTro";
        Width = 500;
        Height = 300;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        // WPF only allows AllowsTransparency with WindowStyle.None, and the transparent background
        // lets the rounded, shadowed border define the visible shape.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;

        // Allow dragging the window
        MouseDown += (s, e) =>
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // DragMove throws if the left button is no longer pressed when it runs, so that
                // exception is swallowed and the drag is simply skipped.
                try { DragMove(); }
                catch { }
            }
        };

        Log.Information("[UPDATER_WINDOW] Updater window created");
    }

    /// <summary>
    /// Builds the visual tree in code as one vertical stack: title, status, progress bar, error
    /// box, action button and support text. The error box, button and support text start collapsed,
    /// and the show and reset methods switch them later.
    /// </summary>
    private void BuildUI()
    {
        _mainGrid = new Grid { Background = Brushes.Transparent };

        // Background panel with rounded corners and shadow
        var backgroundBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x10, 0x10, 0x12)),
            CornerRadius = new CornerRadius(12),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(32),
            Margin = new Thickness(12),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                Direction = 270,
                ShadowDepth = 8,
                Opacity = 0.4,
                BlurRadius = 20
            }
        };

        var contentStack = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };

        // Title
        _titleText = new TextBlock
        {
            Text = "Updating Gartetix...",
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 24)
        };
        contentStack.Children.Add(_titleText);

        // Status text
        _statusText = new TextBlock
        {
            Text = "Preparing update...",
            FontSize = 14,
            FontWeight = FontWeights.Regular,
            Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16)
        };
        contentStack.Children.Add(_statusText);

        // Progress bar container
        _progressContainer = new Border
        {
            Height = 8,
            Background = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2C)),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 0, 24),
            Visibility = Visibility.Visible
        };

        // The range is 0 to 1 because UpdateProgress.Progress is applied directly as a fraction,
        // for example 0.45 for 45%.
        _progressBar = new ProgressBar
        {
            Height = 8,
            Minimum = 0,
            Maximum = 1,
            Value = 0,
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(AccentColor),
            BorderThickness = new Thickness(0)
        };

        // Custom progress bar template with rounded corners
        var progressBarTemplate = new ControlTemplate(typeof(ProgressBar));
        var grid = new FrameworkElementFactory(typeof(Grid));
        // Clipping keeps the rounded indicator inside the track while its width grows.
        grid.SetValue(Grid.ClipToBoundsProperty, true);

        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(ProgressBar.BackgroundProperty));
        grid.AppendChild(border);

        var indicator = new FrameworkElementFactory(typeof(Border));
        indicator.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        indicator.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(ProgressBar.ForegroundProperty));
        indicator.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
        // PART_Indicator is the name ProgressBar looks for in its template. Its width here comes
        // from the MultiBinding below.
        indicator.SetValue(NameProperty, "PART_Indicator");

        // Bind width to progress value and container width using MultiBinding
        var multiBinding = new System.Windows.Data.MultiBinding
        {
            Converter = new ProgressBarWidthMultiConverter()
        };
        // The converter expects exactly these three bindings in this order: value, maximum, then
        // the bar's actual width. Any other order would make it return 0.
        multiBinding.Bindings.Add(new System.Windows.Data.Binding(nameof(ProgressBar.Value))
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });
        multiBinding.Bindings.Add(new System.Windows.Data.Binding(nameof(ProgressBar.Maximum))
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });
        multiBinding.Bindings.Add(new System.Windows.Data.Binding("ActualWidth")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });

        // ActualWidth is part of the binding, so the indicator is resized when the bar's layout
        // width changes as well as when Value changes.
        indicator.SetBinding(WidthProperty, multiBinding);

        grid.AppendChild(indicator);
        progressBarTemplate.VisualTree = grid;
        _progressBar.Template = progressBarTemplate;

        _progressContainer.Child = _progressBar;
        contentStack.Children.Add(_progressContainer);

        // Error container (hidden by default)
        _errorContainer = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0x00, 0x00)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 16),
            Visibility = Visibility.Collapsed
        };

        _errorMessageText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeights.Regular,
            Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x99, 0x99)),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        _errorContainer.Child = _errorMessageText;
        contentStack.Children.Add(_errorContainer);

        // Action button (hidden by default)
        _actionButton = new Button
        {
            Content = new Border
            {
                Background = new SolidColorBrush(AccentColor),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(32, 10, 32, 10),
                Child = new TextBlock
                {
                    Text = "Restart",
                    FontSize = 14,
                    FontWeight = FontWeights.Medium,
                    Foreground = Brushes.White
                }
            },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Visibility = Visibility.Collapsed,
            Cursor = Cursors.Hand
        };

        // Custom button template for better control
        var buttonTemplate = new ControlTemplate(typeof(Button));
        var buttonGrid = new FrameworkElementFactory(typeof(Grid));
        // The template holds only a content presenter, which removes the default button chrome so
        // the rounded accent Border in Content is the whole visual. The transparent grid
        // background keeps the entire button area clickable.
        buttonGrid.SetValue(Grid.BackgroundProperty, Brushes.Transparent);

        var buttonContentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        buttonContentPresenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        buttonContentPresenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        buttonGrid.AppendChild(buttonContentPresenter);

        buttonTemplate.VisualTree = buttonGrid;
        _actionButton.Template = buttonTemplate;

        contentStack.Children.Add(_actionButton);

        // Support link (hidden by default)
        _supportText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeights.Regular,
            Foreground = new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0),
            Visibility = Visibility.Collapsed
        };
        _supportText.Inlines.Add(new Run { Text = "If this issue persists, " });
        // The link is a Run inside the TextBlock, so the click handler is attached to the whole
        // TextBlock; clicking the leading sentence also opens the page.
        var supportLink = new Run { Text = "Contact Support", Cursor = Cursors.Hand, TextDecorations = TextDecorations.Underline };
        _supportText.Inlines.Add(supportLink);
        _supportText.MouseLeftButtonDown += (s, e) =>
        {
            try
            {
                // UseShellExecute hands the address to the system's default handler, normally a
                // browser. Any failure is only logged, so the updater stays open.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://vendor.example/support",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to open support URL");
            }
        };
        contentStack.Children.Add(_supportText);

        backgroundBorder.Child = contentStack;
        _mainGrid.Children.Add(backgroundBorder);
        Content = _mainGrid;
    }

    /// <summary>
    /// Builds a new UpdateLogic, subscribes to its progress reports and awaits the whole update.
    /// Retry calls this method again on a fresh instance.
    /// </summary>
    private async Task StartUpdateProcessAsync()
    {
        _updateLogic = new UpdateLogic(_installerPath, _appPath, _originalProcessId, _processWaitTimeout);
        _updateLogic.OnProgressChanged += OnUpdateProgressChanged;

        var success = await _updateLogic.ExecuteUpdateAsync();

        // A false result does nothing here; the failure view appears only when a Failed progress
        // report arrives.
        if (success)
        {
            ShowSuccessState();
        }
    }

    /// <summary>
    /// Reports can arrive from any thread, so all control changes run inside Dispatcher.Invoke on
    /// the UI thread.
    /// </summary>
    private void OnUpdateProgressChanged(UpdateProgress progress)
    {
        Dispatcher.Invoke(() =>
        {
            // Failed takes priority over any progress value in the report. A missing error message
            // is replaced with a generic one so the error box is never empty.
            if (progress.State == UpdateState.Failed)
            {
                ShowErrorState(progress.ErrorMessage ?? "An unknown error occurred.", progress.IsRetryable);
                return;
            }

            // Don't update to "Complete" here - let ShowSuccessState handle it after version is read
            if (progress.State != UpdateState.Completed)
            {
                // Completed reports are skipped so that ShowSuccessState alone sets the final
                // text, which includes the version read from disk.
                if (_statusText != null)
                    _statusText.Text = progress.StatusMessage;
                if (_progressBar != null)
                {
                    _progressBar.Value = progress.Progress;
                    Log.Debug($"[UPDATER_WINDOW] Progress updated: {progress.Progress:P0} - {progress.StatusMessage}");
                }
            }
        });
    }

    /// <summary>
    /// Runs only after ExecuteUpdateAsync returns true. It reads the version of the file at the
    /// application path, hides the bar and button, and schedules the window to close.
    /// </summary>
    private void ShowSuccessState()
    {
        if (_titleText == null || _statusText == null || _progressContainer == null || _actionButton == null)
            return;

        _titleText.Text = "Update Complete";

        // Get the updated app version
        string versionInfo = "Version information unavailable";
        // Reading the version is best effort: a missing file, an empty version or an exception
        // leaves the default "unavailable" text.
        try
        {
            if (File.Exists(_appPath))
            {
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(_appPath);
                if (!string.IsNullOrEmpty(fileVersionInfo.FileVersion))
                {
                    // Format version as X.Y.Z
                    var versionParts = fileVersionInfo.FileVersion.Split('.');
                    if (versionParts.Length >= 3)
                    {
                        versionInfo = $"Version {versionParts[0]}.{versionParts[1]}.{versionParts[2]}";
                    }
                    else
                    {
                        // Shorter versions are shown unchanged, for example "2.4" becomes "Version
                        // 2.4".
                        versionInfo = $"Version {fileVersionInfo.FileVersion}";
                    }
                }
                else if (!string.IsNullOrEmpty(fileVersionInfo.ProductVersion))
                {
                    // ProductVersion is used only when FileVersion is null or empty.
                    versionInfo = $"Version {fileVersionInfo.ProductVersion}";
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[UPDATER_WINDOW] Failed to get version information");
        }

        _statusText.Text = $"Gartetix has been successfully updated.\n{versionInfo} is now installed.";

        // Hide progress bar and button
        _progressContainer.Visibility = Visibility.Collapsed;
        // The button stays hidden, so the window's only way out is the timer below.
        _actionButton.Visibility = Visibility.Collapsed;

        // Auto-close the updater window after 3 seconds
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        timer.Tick += (s, e) =>
        {
            // Stopping the timer first makes the tick fire once, so Close is not called again
            // every three seconds.
            timer.Stop();
            Log.Information("[UPDATER_WINDOW] Auto-closing updater window after 3 seconds");
            Close();
        };
        timer.Start();

        Log.Information($"[UPDATER_WINDOW] Showing success state with version: {versionInfo}");
    }

    /// <summary>
    /// Switches to the failure view and rebuilds the button action. Retry appears only when the
    /// failure is retryable and fewer than MaxRetryAttempts retries have been used; every other
    /// case shows Close. The support text is shown in both cases.
    /// </summary>
    private void ShowErrorState(string errorMessage, bool isRetryable)
    {
        if (_titleText == null || _statusText == null || _progressContainer == null ||
            _actionButton == null || _errorContainer == null || _errorMessageText == null || _supportText == null)
            return;

        _titleText.Text = "Update Failed";

        // Hide status text
        _statusText.Visibility = Visibility.Collapsed;

        // Hide progress bar
        _progressContainer.Visibility = Visibility.Collapsed;

        // Show error message
        _errorContainer.Visibility = Visibility.Visible;
        _errorMessageText.Text = errorMessage;

        // Show button
        _actionButton.Visibility = Visibility.Visible;

        // Detaches whatever handler the last error view attached before adding a new one.
        if (_actionButtonClickHandler != null)
        {
            _actionButton.Click -= _actionButtonClickHandler;
            _actionButtonClickHandler = null;
        }

        // Configure button and support link based on state
        if (isRetryable && _retryCount < MaxRetryAttempts)
        {
            // Show retry button and support link
            if (_actionButton.Content is Border border && border.Child is TextBlock textBlock)
            {
                textBlock.Text = "Retry";
            }

            // The handler is async, so the click returns while the new update runs;
            // ResetToUpdatingState collapses the button first, so it cannot be clicked again
            // during that run.
            _actionButtonClickHandler = async (s, e) =>
            {
                // The count goes up before the retry starts. For example, the second click raises
                // it to 2, and a failure during that run then shows Close.
                _retryCount++;
                Log.Information($"[UPDATER_WINDOW] User clicked Retry (attempt {_retryCount}/{MaxRetryAttempts})");

                // Reset to updating state
                ResetToUpdatingState();

                // Retry the update
                await StartUpdateProcessAsync();
            };
            _actionButton.Click += _actionButtonClickHandler;

            _supportText.Visibility = Visibility.Visible;
        }
        else
        {
            // Show close button and support link
            if (_actionButton.Content is Border border && border.Child is TextBlock textBlock)
            {
                textBlock.Text = "Close";
            }

            // Closing only shuts this window; nothing is retried or restored here.
            _actionButtonClickHandler = (s, e) =>
            {
                Log.Information("[UPDATER_WINDOW] User clicked Close after error - shutting down updater");
                Close();
            };
            _actionButton.Click += _actionButtonClickHandler;

            _supportText.Visibility = Visibility.Visible;
        }

        Log.Information($"[UPDATER_WINDOW] Showing error state: {errorMessage} (Retryable: {isRetryable})");
    }

    /// <summary>
    /// Restores the progress view to how BuildUI left it, with the bar at 0, so a retry starts from
    /// a clean display.
    /// </summary>
    private void ResetToUpdatingState()
    {
        if (_titleText == null || _statusText == null || _progressContainer == null ||
            _actionButton == null || _errorContainer == null || _progressBar == null)
            return;

        _titleText.Text = "Updating Gartetix...";
        _statusText.Text = "Preparing update...";
        _statusText.Visibility = Visibility.Visible;
        _progressContainer.Visibility = Visibility.Visible;
        _progressBar.Value = 0;
        _errorContainer.Visibility = Visibility.Collapsed;
        _actionButton.Visibility = Visibility.Collapsed;
        _supportText.Visibility = Visibility.Collapsed;

        // Clear any existing click handlers
        if (_actionButtonClickHandler != null)
        {
            // Detaching here ensures the next error view starts with no handler attached to the
            // button.
            _actionButton.Click -= _actionButtonClickHandler;
            _actionButtonClickHandler = null;
        }
    }
}

// Multi-value converter to calculate progress bar width based on value, maximum, and container width
public class ProgressBarWidthMultiConverter : System.Windows.Data.IMultiValueConverter
{
    /// <summary>
    /// Computes the indicator width as width × value ÷ maximum. For example, value 0.5, maximum 1
    /// and width 400 give 200.
    /// </summary>
    public object? Convert(object[] values, Type? targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Any other input, such as an unset value while the template is still being set up, falls
        // through and gives width 0.
        if (values.Length == 3 && values[0] is double progress && values[1] is double maximum && values[2] is double containerWidth)
        {
            // A zero or negative maximum returns 0 rather than dividing by it.
            if (maximum <= 0)
                return 0.0;

            var progressRatio = progress / maximum;
            var calculatedWidth = containerWidth * progressRatio;

            // The result is clamped to the range 0 to the container width, so out-of-range values
            // such as 1.2 with maximum 1 never overflow the track.
            return Math.Max(0, Math.Min(calculatedWidth, containerWidth));
        }
        return 0.0;
    }

    public object[]? ConvertBack(object value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Returning UnsetValue for each target means nothing is written back to the ProgressBar.
        return Array.ConvertAll(targetTypes, _ => System.Windows.DependencyProperty.UnsetValue);
    }
}
