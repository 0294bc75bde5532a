using MimeNo.Controls;
using MimeNo.Infrastructure;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using MimeNo.Automation;
using MimeNo.Help;
using MimeNo.Services;
using AdornerLayer = System.Windows.Documents.AdornerLayer;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Path = System.Windows.Shapes.Path;
using TextBox = System.Windows.Controls.TextBox;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using MimeNo.ViewModels;

namespace MimeNo;

public partial class MainWindow : Window, IUserGuideHost
{
    private bool _captureOpening;
    /// <summary>
    /// Nullable, so any code that uses the optimiser host must handle the case where none has been
    /// assigned yet.
    /// </summary>
    private ModulePageHost? _optimiserHost;
    /// <summary>
    /// Same rule as the optimiser host: this may be null, and callers must check before using it.
    /// </summary>
    private ModulePageHost? _bratedorHost;

    /// <summary>
    /// Readonly, so the window keeps one view model for its whole life; it can only be assigned in
    /// a field initializer or the constructor.
    /// </summary>
    private readonly MainViewModel _vm;
    /// <summary>
    /// Null means no import diagnostics are currently held.
    /// </summary>
    private WorkbookImportDiagnostics? _lastImportDiagnostics;

    // Tracks which workbook is currently loaded so we can name and place the curve-data
    // and supporting-input templates sensibly.
    private string? _lastImportedWorkbookPath;

    // Path to a supporting-inputs workbook (Strategic Asset Allocation / Securitisation Pools
    // / Rating Mappings) loaded separately. Empty when unused.
    private string? _supportingInputWorkbookPath;

    // Guards the other-SCR filter combo boxes against re-entrant selection events while
    // refreshing their ItemsSource.
    private bool _refreshingOtherScrFilters;

    // True once the window has started closing, so background work does not start against
    // a window that is being shut down.
    private bool _isClosing;

    // Coalesces throttled chart renders so only one pending render waits at a time.
    private bool _chartRenderScheduled;

    // Folder used by the Example Workbooks menu.
    private string? _exampleWorkbookFolder;

    /// <summary>
    /// Readonly, so whether saved regime defaults are used is fixed once the window is constructed
    /// and cannot change for the window's lifetime.
    /// </summary>
    private readonly bool _useSavedRegimeDefaults;
}
