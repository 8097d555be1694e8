/*
 * Drives the main editor window of a function block designer: it builds the toolbox, menus and
 * toolbar commands, keeps one ProgramControl per tab, tracks which one is current, and opens,
 * saves, prints and closes program files. The selected tab decides CurrentProgramControl and
 * CurrentProgram through tabControl_SelectionChanged, and most commands act on that pair, so code
 * that swaps a control must make the selected tab current again. Debugging binds one program to a
 * device application: StartDebugging marks it, then a BackgroundWorker polls the device on a
 * timer, steered by three AutoResetEvents for cancel, hold and resume. The UI thread and that
 * worker share the watch and locked pin lists under the program's objDebugListLock. View options,
 * recent files and the last opened file live in the application settings, which are read when the
 * window loads and saved when it closes.
 */
using System;
using X_Series_Comm;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Windows.Threading;
using System.ComponentModel;
using System.IO;
using System.Collections;
using System.Windows.Documents;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Printing;
using System.Collections.Specialized;
using System.Linq;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// This delegate allows updates that were initiated by property change notification to happen in 
        /// a threadsafe manner.  The code needed to update the UI is complicated enough that we do the 
        /// UI changes in another method and this delegate is just used to execute that method safely.
        /// </summary>
        public delegate void UpdateTabNameDelegate();
        /// <summary>
        /// Plays the same role for UpdateTitleBar as UpdateTabNameDelegate does for UpdateTabName:
        /// a call made on another thread is queued on the window's dispatcher through it.
        /// </summary>
        public delegate void UpdateTitleBarDelegate();

        #region public constants
        /// <summary>
        /// Name given to every program created by NewFile; it shows in the tab header and the title
        /// bar until the program is saved under another name.
        /// </summary>
        public const string c_strDefaultProgramName = "Untitled";
        /// <summary>
        /// Upper bound on the recent file list: AddToRecentFileList trims the list to this many
        /// entries and SavePreferences stores at most this many.
        /// </summary>
        public const int c_iMaxRecentFiles = 5;
        #endregion

        #region public properties
        /// <summary>
        /// 
        /// </summary>
        public ProgramControl CurrentProgramControl
        {
            // Null until a program is shown; most command handlers reach the canvas through this
            // property.
            get { return m_currentProgramControl; }
            private set { m_currentProgramControl = value; }
        }

        /// <summary>
        /// 
        /// </summary>
        public Program CurrentProgram
        {
            // Null whenever no ProgramControl is current, so callers can test this instead of the
            // control itself.
            get
            {
                if (m_currentProgramControl != null)
                {
                    return m_currentProgramControl.Program;
                }
                else
                    return null;
            }
            // Creates a ProgramControl on first use, then hands the program to both the control
            // and the tree view and tells the canvas that its function block changed. Assigning
            // null runs the same path and passes null to both; OpenFile and Undo assign null and
            // then the program, so this refresh runs again with the loaded content.
            private set
            {
                if (m_currentProgramControl == null)
                {
                    m_currentProgramControl = new ProgramControl();
                }
                m_currentProgramControl.Program = value;
                this.programTreeView.Program = value;
                m_currentProgramControl.Canvas.CanvasFunctionBlockSet();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public Program ProgramBeingDebugged
        {
            // The program bound to the device for debugging, or null; it can differ from
            // CurrentProgram when another tab is selected.
            get { return m_programCurrentlyBeingDebugged; }
        }

        /// <summary>
        /// 
        /// </summary>
        public bool IsDebugging
        {
            // True only while the selected tab shows the program under debug; with two tabs open
            // and the debugged one in the background this is false.
            get { return CurrentProgram != null && CurrentProgram == ProgramBeingDebugged; }
        }

        /// <summary>
        /// Each view option setter keeps the toolbar button and the menu item checked state in step
        /// with the field but does not touch the canvas; the toggle handlers and
        /// tabControl_SelectionChanged push the value to the ProgramControl.
        /// </summary>
        public bool ShowGrid
        {
            get
            { 
                return m_bShowGrid;
            }
            set
            {
                m_bShowGrid = value;
                btnViewGrid.IsChecked = m_bShowGrid;
                menuItemViewGridLines.IsChecked = m_bShowGrid;
            }
        }

        /// <summary>
        /// Same pattern as ShowGrid: the value is stored and mirrored on both controls, and
        /// OnToggleSnap and tabControl_SelectionChanged apply it to the canvas.
        /// </summary>
        public bool SnapToGrid
        {
            get
            { 
                return m_bSnapToGrid;
            }
            set
            {
                m_bSnapToGrid = value;
                btnToggleSnap.IsChecked = m_bSnapToGrid;
                menuItemViewSnapToGrid.IsChecked = m_bSnapToGrid;
            }
        }

        /// <summary>
        /// Mirrored on both controls; OnFilePrint hides page breaks for the print itself and puts
        /// the canvas setting back afterwards.
        /// </summary>
        public bool ShowPageBreaks
        {
            get
            {
                return m_bShowPageBreaks;
            }
            set
            {
                m_bShowPageBreaks = value;
                btnTogglePageBreaks.IsChecked = m_bShowPageBreaks;
                menuItemViewPageBreaks.IsChecked = m_bShowPageBreaks;
            }
        }

        /// <summary>
        /// Mirrored on both controls; tabControl_SelectionChanged does not push this flag to a
        /// newly selected tab, only OnToggleBlockDetails applies it to the canvas.
        /// </summary>
        public bool ShowBlockDetails
        {
            get
            {
                return m_bShowBlockDetails;
            }
            set
            {
                m_bShowBlockDetails = value;
                btnToggleBlockDetails.IsChecked = m_bShowBlockDetails;
                menuItemViewBlockDetails.IsChecked = m_bShowBlockDetails;
            }
        }

        /// <summary>
        /// Mirrored on both controls and applied to each tab's control whenever a tab is selected.
        /// </summary>
        public bool ShowPins
        {
            get
            {
                return m_bShowPins;
            }
            set
            {
                m_bShowPins = value;
                btnTogglePins.IsChecked = m_bShowPins;
                menuItemViewPins.IsChecked = m_bShowPins;
            }
        }

        /// <summary>
        /// Keeps its own field, while OnToggleAppArrayRegisterNotation flips the static
        /// IsAppArrayRegisterNotationEnabled, whose value lives in settings; both write the checked
        /// state of the same toolbar button and menu item.
        /// </summary>
        public bool AppArrayRegisterNotationEnabled
        {
            get
            {
                return m_bAppArrayRegisterNotationEnabled;
            }
            set
            {
                m_bAppArrayRegisterNotationEnabled = value;
                btnToggleAppArrayRegisterNotation.IsChecked = m_bAppArrayRegisterNotationEnabled;
                menuItemViewAppArrayRegisterNotation.IsChecked = m_bAppArrayRegisterNotationEnabled;
            }
        }

        /// <summary>
        /// Filled in Window_Loaded from the app type file; if that load fails it stays empty, and
        /// GetAliasAppIDName and GetAliasAppIDValue then find nothing.
        /// </summary>
        public static List<AppType> AppTypes
        {
            get { return m_lstAppTypes; }
        }

        /// <summary>
        /// Set in the constructor so static members such as ShowTip, IsTipEnabled and
        /// IsAppArrayRegisterNotationEnabled can reach the one window instance and its controls; it
        /// is null before construction.
        /// </summary>
        public static MainWindow Window
        {
            get;
            private set;
        }

        /// <summary>
        /// The device application currently being debugged
        /// </summary>
        public static DeviceApplication DebugApp
        {
            // Set by OnDebugStart from the application dialog and cleared by OnDebugStop;
            // OnStartMonitoring uses its Instance as an index into the device application table.
            get;
            set;
        }
        #endregion

        #region public static RoutedUICommands
        /// <summary>
        /// Static accessors let other controls bind to the shared command objects created below;
        /// each returns the same instance that the toolbar and menu setup attach to buttons and
        /// items.
        /// </summary>
        public static RoutedUICommand PageSetupCommand
        {
            get { return m_cmdPageSetup; }
        }

        public static RoutedUICommand ViewUpCommand
        {
            get { return m_cmdViewUp; }
        }

        public static RoutedUICommand ZoomInCommand
        {
            get { return m_cmdZoomIn; }
        }

        public static RoutedUICommand ZoomOutCommand
        {
            get { return m_cmdZoomOut; }
        }

        public static RoutedUICommand ZoomPageCommand
        {
            get { return m_cmdZoomPage; }
        }

        public static RoutedUICommand EditUndoCommand
        {
            get { return m_cmdEditUndo; }
        }

        public static RoutedUICommand OpenFromDevice
        {
            get { return m_cmdOpenFromDevice; }
        }

        public static RoutedUICommand OpenFromDisk
        {
            get { return m_cmdOpenFromDisk; }
        }

        public static RoutedUICommand SaveToDevice
        {
            get { return m_cmdSaveToDevice; }
        }

        public static RoutedUICommand SaveToDeviceAndMonitor
        {
            get { return m_cmdSaveToDeviceAndMonitor; }
        }

        public static RoutedUICommand StopMonitoring
        {
            get { return m_cmdStopMonitoring; }
        }

        /// <summary>
        /// Returns the Save As command object, m_cmdSaveAs, under this name.
        /// </summary>
        public static RoutedUICommand SaveToDisk
        {
            get { return m_cmdSaveAs; }
        }

        public static RoutedUICommand Exit
        {
            get { return m_cmdExit; }
        }

        /// <summary>
        /// Typed as RoutedCommand, although the object behind it is a RoutedUICommand.
        /// </summary>
        public static RoutedCommand CreateTemplate
        {
            get { return m_cmdCreateTemplate; }
        }

        public static RoutedUICommand AddWatch
        {
            get { return m_cmdDebugAddWatch; }
        }

        public static RoutedUICommand LockPins
        {
            get { return m_cmdDebugLockPins; }
        }

        public static RoutedUICommand ExecuteBlock
        {
            get { return m_cmdDebugExecuteBlock; }
        }

        public static RoutedUICommand CommunicationsSetupCommand
        {
            get { return m_cmdCommSetup; }
        }

        public static RoutedUICommand OptionsCommand
        {
            get { return m_cmdOptionsSetup; }
        }

        public static RoutedUICommand ValidateProgram
        {
            get { return m_cmdValidateProgram; }
        }

        #endregion

        #region protected static member variables
        /// <summary>
        /// These are the static commands that are hooked up to the
        /// menu items and toolbar buttons
        /// </summary>
        protected static List<AppType> m_lstAppTypes = new List<AppType>();
        /// <summary>
        /// Each command is created once per process with a display text, a name and
        /// System.Windows.Window as owner type; the same instance is attached to the toolbar button
        /// and to the menu item, so one CommandBinding on this window serves both.
        /// </summary>
        protected static RoutedUICommand m_cmdZoomIn = new RoutedUICommand(
            "Zoom In", "ZoomIn", typeof(Window));
        protected static RoutedUICommand m_cmdZoomOut = new RoutedUICommand(
            "Zoom Out", "ZoomOut", typeof(Window));
        protected static RoutedUICommand m_cmdZoomPage = new RoutedUICommand(
            "Zoom Page", "ZoomPage", typeof(Window));
        protected static RoutedUICommand m_cmdViewUp = new RoutedUICommand(
            "Up", "ViewUp", typeof(Window));
        protected static RoutedUICommand m_cmdViewGrid = new RoutedUICommand(
            "Grid", "ViewGrid", typeof(Window));
        protected static RoutedUICommand m_cmdToggleSnap = new RoutedUICommand(
            "Toggle Snap", "ToggleSnap", typeof(Window));
        protected static RoutedUICommand m_cmdTogglePageBreaks = new RoutedUICommand(
            "Toggle Page Breaks", "TogglePageBreaks", typeof(Window));
        protected static RoutedUICommand m_cmdTogglePins = new RoutedUICommand(
            "Toggle Pins", "TogglePins", typeof(Window));
        protected static RoutedUICommand m_cmdToggleBlockDetails = new RoutedUICommand(
            "Toggle Block Details", "ToggleBlockDetails", typeof(Window));
        protected static RoutedUICommand m_cmdToggleBlockTooltips = new RoutedUICommand(
            "Toggle Block Tooltips", "ToggleBlockTooltips", typeof(Window));
        protected static RoutedUICommand m_cmdToggleAppArrayRegisterNotation = new RoutedUICommand(
            "Toggle Slot.Array.Register Notation", "ToggleAppArrayRegisterNotation", typeof(Window));
        protected static RoutedUICommand m_cmdEditUndo = new RoutedUICommand(
            "Undo", "EditUndo", typeof(Window));
        protected static RoutedUICommand m_cmdOpenFromDevice = new RoutedUICommand(
            "Open from Device", "OpenFromDevice", typeof(Window));
        protected static RoutedUICommand m_cmdOpenFromDisk = new RoutedUICommand(
            "Open from Disk", "OpenFromDisk", typeof(Window));
        protected static RoutedUICommand m_cmdCloseAll = new RoutedUICommand(
            "Close All", "CloseAll", typeof(Window));
        protected static RoutedUICommand m_cmdSaveToDevice = new RoutedUICommand(
            "Save to Device", "SaveToDevice", typeof(Window));
        protected static RoutedUICommand m_cmdSaveToDeviceAndMonitor = new RoutedUICommand(
            "Save to Device and Monitor", "SaveToDeviceAndMonitor", typeof(Window));
        protected static RoutedUICommand m_cmdStopMonitoring = new RoutedUICommand(
            "Stop Monitoring", "StopMonitoring", typeof(Window));
        protected static RoutedUICommand m_cmdSave = new RoutedUICommand(
            "Save", "Save", typeof(Window));
        protected static RoutedUICommand m_cmdSaveAs = new RoutedUICommand(
            "Save As", "SaveAs", typeof(Window));
        protected static RoutedUICommand m_cmdPageSetup = new RoutedUICommand(
            "Page Setup", "FilePageSetup", typeof(Window));
        protected static RoutedUICommand m_cmdCreateTemplate = new RoutedUICommand(
            "Create Template", "CreateTemplate", typeof(Window));
        protected static RoutedUICommand m_cmdExit = new RoutedUICommand(
            "Exit", "Exit", typeof(Window));
        protected static RoutedUICommand m_cmdDebugStart = new RoutedUICommand(
            "Start Debugging", "DebugStart", typeof(Window));
        protected static RoutedUICommand m_cmdDebugStop = new RoutedUICommand(
            "Stop Debugging", "DebugStop", typeof(Window));
        protected static RoutedUICommand m_cmdDebugAddWatch = new RoutedUICommand(
            "Add Watch", "DebugAddWatch", typeof(Window));
        protected static RoutedUICommand m_cmdDebugLockPins = new RoutedUICommand(
            "Lock Pins", "DebugLockPins", typeof(Window));
        protected static RoutedUICommand m_cmdDebugExecuteBlock = new RoutedUICommand(
            "Execute Block", "DebugExecuteBlock", typeof(Window));
        protected static RoutedUICommand m_cmdInternalVariables = new RoutedUICommand(
            "Internal Variables", "InternalVariables", typeof(Window));
        protected static RoutedUICommand m_cmdCommSetup = new RoutedUICommand(
            "Communications Setup", "CommunicationsSetup", typeof(Window));
        protected static RoutedUICommand m_cmdOptionsSetup = new RoutedUICommand(
            "Options", "Options", typeof(Window));
        protected static RoutedUICommand m_cmdValidateProgram = new RoutedUICommand(
            "Validate Program", "ValidateProgram", typeof(Window));
        /// <summary>
        /// This is a pointer to the tip window.  Exactly one tip should be created
        /// as needed and then displayed/moved/hidden/redisplayed as needed
        /// </summary>
        protected static FBPropertySummaryWindow m_tip = null;

        /// <summary>
        /// This brush is used as the tiled background for the tab control when there 
        /// are no loaded programs.
        /// </summary>
        static private SolidColorBrush s_brushTabBackground = new SolidColorBrush(
            System.Windows.Media.Color.FromArgb(255, 183, 200, 246));

        /// <summary>
        /// This is the default path to the templates directory
        /// </summary>
        static private String s_strDefaultComplexFunctionTemplatePath = String.Format(
            "{0}\\{1}\\{2}",
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "EZ Block Builder",
            "Templates");

        /// <summary>
        /// keeps track of whether a poll is being done by the debug poll thread.  this can be used to prevent 
        /// another poll while the current one is in progress.
        /// </summary>
        static private bool m_bPollInProgress = false;

        /// <summary>
        /// Set when the watch or locked pin lists have changed, so that the next poll rebuilds the polled values
        /// </summary>
        public static bool m_bRebuildDebugLists = true;

        #endregion

        #region protected member variables / readonly variables

        /// <summary>
        /// This is the minimum height of the debug window when it is shown again
        /// </summary>
        private double c_dMinReshownDebugHeight = 160.0;

        /// <summary>
        /// These are used to open files
        /// </summary>
        private OpenFileDialog m_openFileDialog = new OpenFileDialog();

        /// <summary>
        /// This keeps track of recent files
        /// </summary>
        protected List<String> m_lstRecentFiles = new List<String>();

        /// <summary>
        /// This is the current program control
        /// </summary>
        private ProgramControl m_currentProgramControl = null;

        /// <summary>
        /// This stores the path and filename of the last file loaded,
        /// which is needed for the config file
        /// </summary>
        protected String m_strLastFileLoaded = String.Empty;

        /// <summary>
        /// This is the set of zero or more temporary files
        /// </summary>
        private List<string> m_lstTempFiles = new List<string>();
        #endregion

        #region protected member variables
        /// <summary>
        /// Turns on/off the display of the grid lines on the main window
        /// </summary>
        private bool m_bShowGrid = true;

        /// <summary>
        /// Turns on/off the snapping to grid
        /// </summary>
        private bool m_bSnapToGrid = true;

        /// <summary>
        /// Turns on/off the display of the page breaks
        /// </summary>
        private bool m_bShowPageBreaks = false;

        /// <summary>
        /// Turns on/off the display of the block details
        /// </summary>
        private bool m_bShowBlockDetails = true;

        /// <summary>
        /// Turns on/off the display of the pins
        /// </summary>
        private bool m_bShowPins = true;

        /// <summary>
        /// Turns on/off the use of slot.array.register notation
        /// </summary>
        private bool m_bAppArrayRegisterNotationEnabled = false;

        /// <summary>
        /// This keeps track of the debug window height.
        /// (since we show/hide the window often, we wish to make sure to recall
        /// the size settings that useer has set)...
        /// </summary>
        private double m_dLastDebugWindowHeight = 220;

        /// <summary>
        /// Used to keep track of debugging mode / source program.
        /// </summary>
        private Program m_programCurrentlyBeingDebugged = null;

        /// <summary>
        /// Used to poll device for values when in debug mode (or any other desired time)
        /// </summary>
        private BackgroundWorker m_bgwValueMonitor = null;

        /// <summary>
        /// This event is used to cancel monitoring.
        /// </summary>
        protected AutoResetEvent m_evtCancelMonitor = new AutoResetEvent(false);

       /// <summary>
        /// This event is used to hold the monitoring.
        /// </summary>
        protected AutoResetEvent m_evtHoldMonitor = new AutoResetEvent(false);
        
        /// <summary>
        /// This event is used to resume the monitoring.
        /// </summary>
        protected AutoResetEvent m_evtResumeMonitor = new AutoResetEvent(false);
        #endregion

        /// <summary>
        /// 
        /// </summary>
        public MainWindow()
        {
            Console.WriteLine("Application started.");
            // Must run before anything else here, since the dialog setup, handlers and debug
            // buttons below refer to controls declared in the markup.
            InitializeComponent();

            // Publishes this instance for the static members that reach controls through
            // MainWindow.Window, such as the tooltip and notation flags.
            MainWindow.Window = this;

            // The filter lists .xml program files first and all files second; Multiselect lets
            // OnFileOpen open several programs from one dialog.
            m_openFileDialog.Filter = "Program files (*.xml)|*.xml| All files (*.*)|*.*";
            m_openFileDialog.Title = "Open File";
            m_openFileDialog.DefaultExt = "xml";
            m_openFileDialog.InitialDirectory = Program.DefaultConfigurationFilePath;
            m_openFileDialog.Multiselect = true;

            // capture routed event - for when program item closed in tab...
            // add this way so handledEventToo = false / rather than true with AddHandler
            this.AddHandler(ProgramTabItem.CloseProgramTabItemEvent, new RoutedEventHandler(CloseTab));

            // Position 20 by 30 from the screen corner and a size 100 wide and 70 high less than
            // the primary screen become the restore bounds once the user leaves the maximized
            // state set below.
            Top = 30;
            Left = 20;
            Width = SystemParameters.FullPrimaryScreenWidth - 100;
            Height = SystemParameters.FullPrimaryScreenHeight - 70;
            // start up maximized
            WindowState = System.Windows.WindowState.Maximized;

            // hide the debug window 
            HideDebugWindow();
            // The debug buttons start disabled; StartDebugging enables them and StopDebugging
            // disables them again.
            btnDebugStop.IsEnabled = false;
            btnDebugAddWatch.IsEnabled = false;
            btnDebugLockPins.IsEnabled = false;
            btnDebugExecuteBlock.IsEnabled = false;
        }

        /// <summary>
        /// Runs once the markup is loaded: it creates the device connection, makes sure the
        /// per-user folders and default files exist, reads preferences, wires commands and
        /// handlers, opens the last file or a new one, and only then fills the toolbox and styles
        /// the debug window. Each folder and file step has its own try block, so a failure is
        /// written to the console and the next step still runs.
        /// </summary>
        private void Window_Loaded( object sender, RoutedEventArgs e )
        {
            // create a device instance now that comm has been initialized
            Communications.CreateDeviceComm();

            #region create config file directory if it doesn't exist
            try
            {
                if ( !Directory.Exists( Program.DefaultConfigurationFilePath ) )
                {
                    Console.WriteLine( "Creating configuration file directory..." );
                    Directory.CreateDirectory( Program.DefaultConfigurationFilePath );
                    Console.WriteLine( "Configuration file directory created." );
                }
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Unable to create configuation file directory: {0}", ex.ToString() );
            }
            #endregion

            #region create alias list file directory if it doesn't exist
            try
            {
                if ( !Directory.Exists( Program.DefaultAliasListFilePath ) )
                {
                    Console.WriteLine( "Creating alias list file directory..." );
                    Directory.CreateDirectory( Program.DefaultAliasListFilePath );
                    Console.WriteLine( "Alias list file directory created." );
                }
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Unable to create alias list file directory: {0}", ex.ToString() );
            }
            #endregion

            #region create default alias list file (i.e. AliasList.txt) if necessary
            try
            {
                // Destination is the alias folder plus the file name from settings; the copy
                // source is that same setting used as a relative path, so it resolves against the
                // process working directory.
                String strDefaultAliasFilePath = String.Format( "{0}\\{1}",
                    Program.DefaultAliasListFilePath, FunctionBlockDesigner.Properties.Settings.Default.AliasListFileDefault );

                if ( !File.Exists( strDefaultAliasFilePath ) )
                {
                    // Copied only when absent, so an alias list the user has edited is not
                    // overwritten.
                    File.Copy( FunctionBlockDesigner.Properties.Settings.Default.AliasListFileDefault, strDefaultAliasFilePath );
                }
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Unable to add default alias file: {0}", ex.ToString() );
            }
            #endregion

            #region create profile directory if it doesn't exist
            try
            {
                if ( !Directory.Exists( Program.DefaultProfileFilePath ) )
                {
                    Console.WriteLine( "Creating profile directory..." );
                    Directory.CreateDirectory( Program.DefaultProfileFilePath );
                    Console.WriteLine( "Profile directory created." );
                }
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Unable to create profile directory: {0}", ex.ToString() );
            }
            #endregion

            #region create default profile file if necessary
            try
            {
                String strDefaultProfileFilePath = String.Format( "{0}\\{1}",
                    Program.DefaultProfileFilePath, FunctionBlockDesigner.Properties.Settings.Default.ProfileFileDefault );

                if ( !File.Exists( strDefaultProfileFilePath ) )
                {
                    File.Copy( FunctionBlockDesigner.Properties.Settings.Default.ProfileFileDefault, strDefaultProfileFilePath );
                }
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Unable to add default profile file: {0}", ex.ToString() );
            }
            #endregion

            #region create function block template subdirs if they do not exist
            try
            {
                // The templates folder sits under the user's Documents folder; InitializeToolbox
                // later lists every .xml file in it.
                if ( !Directory.Exists( s_strDefaultComplexFunctionTemplatePath ) )
                {
                    Console.WriteLine( "Creating Template directory..." );
                    Directory.CreateDirectory( s_strDefaultComplexFunctionTemplatePath );
                    Console.WriteLine( "Template directory created." );
                }
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Unable to create template directory: {0}", ex.ToString() );
            }
            #endregion

            #region load application type table from file
            try
            {
                // On failure the list keeps its earlier contents, empty at start-up, and pins show
                // app numbers without type names.
                MainWindow.m_lstAppTypes = AppTypeManager.LoadAppTypes( "AppTypes.xml" );
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Unable to load ProfileEntries file: {0}", ex.ToString() );
                // X-Series app types will not be available as Pin.NameToolTip text ... but Pin.NameText etc will show app number...
            }
            #endregion

            #region reinstate preference settings from last time "EZ Block" was used
            // Preferences are read before the recent file menu is built, because that menu is made
            // from the list this call fills, and before m_strLastFileLoaded is checked below.
            ReadPreferences();

            InitializeRecentFileMenu();

            // wire up the commands in the toolbar with the appropriate command objects
            InitializeToolbar();

            // wire up the commands in the main menu with the appropriate command objects
            InitializeMainMenu();
            #endregion

            // Subscribed once here; calling it again would attach every handler a second time.
            InitializeEventHandlers();

            // read the initial file
            if ( m_strLastFileLoaded != null && m_strLastFileLoaded.Length > 0 )
            {
                // check that file exists first
                if ( File.Exists( m_strLastFileLoaded ) )
                {
                    // A last file that still exists is reopened; a missing or empty one gives a
                    // new untitled program instead.
                    OpenFile( m_strLastFileLoaded );
                }
                else
                {
                    NewFile();
                }
            }
            else
            {
                NewFile();
            }

            // Get the window initialized...
            InitializeToolbox();

            // The debug panel is styled now even though it stays hidden until debugging starts.
            InitializeDebugWindow();
        }

        /// <summary>
        /// 
        /// </summary>
        private void UpdateWatchWindow()
        {
            // Rebuilds both debug lists from scratch rather than patching them, so every caller
            // that changes WatchPinList or LockedPinList follows up with this call.
            listViewWatch.Items.Clear();

            listViewLockedPins.Items.Clear();
            // Pins are added in list order, so a row index in listViewWatch is also that pin's
            // index in WatchPinList; listViewWatch_KeyDown relies on this.
            if ( CurrentProgramControl != null && CurrentProgramControl.Program != null )
            {
                // Takes the lock the polling worker holds while it reads the lists, so this copy
                // never overlaps a poll.
                lock ( CurrentProgramControl.Program.objDebugListLock )
                {
                    foreach ( Pin pin in CurrentProgramControl.Program.WatchPinList )
                    {
                        listViewWatch.Items.Add( pin );
                    }

                    foreach ( Pin pin in CurrentProgramControl.Program.LockedPinList )
                    {
                        listViewLockedPins.Items.Add( pin );
                    }
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private void InitializeDebugWindow()
        {
            listViewWatch.Background = Brushes.White;

            UpdateWatchWindow();

            // Align the columns in the watch window
            Style headerStyle = new Style( typeof( GridViewColumnHeader ) );
            // Column headers of the watch grid are left-aligned.
            headerStyle.Setters.Add( new Setter( GridViewColumnHeader.HorizontalContentAlignmentProperty, HorizontalAlignment.Left ) );
            listViewGridView.ColumnHeaderContainerStyle = headerStyle;

            // Each watch row gets a silver top and left border on white, and its content stretches
            // across the cell.
            Style itemStyle = new Style( typeof( ListViewItem ) );
            itemStyle.Setters.Add( new Setter( ListViewItem.BorderThicknessProperty, new Thickness( 1, 1, 0, 0 ) ) );
            itemStyle.Setters.Add( new Setter( ListViewItem.BackgroundProperty, Brushes.White ) );
            itemStyle.Setters.Add( new Setter( ListViewItem.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch ) );
            itemStyle.Setters.Add( new Setter( ListViewItem.BorderBrushProperty, Brushes.Silver ) );
            listViewWatch.ItemContainerStyle = itemStyle;
        }

        /// <summary>
        /// Wires up the toolbar buttons with their commands
        /// </summary>
        private void InitializeToolbar()
        {
            // wire up the commands in the toolbar with the appropriate command objects
            #region assign commands to the toolbar buttons

            btnFileNew.Command = ApplicationCommands.New;
            // Buttons reuse the command objects shared with the main menu, so the single set of
            // CommandBindings made here and in InitializeMainMenu runs the same handler whichever
            // control is used.
            btnFileOpen.Command = m_cmdOpenFromDisk;
            btnFileSave.Command = m_cmdSave;
            btnFilePrint.Command = ApplicationCommands.Print;
            btnEditUndo.Command = m_cmdEditUndo;
            btnEditCopy.Command = ApplicationCommands.Copy;
            btnEditCut.Command = ApplicationCommands.Cut;
            btnEditPaste.Command = ApplicationCommands.Paste;
            btnEditDelete.Command = ApplicationCommands.Delete;
            btnViewUp.Command = m_cmdViewUp;
            btnViewZoomIn.Command = m_cmdZoomIn;
            btnViewZoomOut.Command = m_cmdZoomOut;
            btnViewZoomPage.Command = m_cmdZoomPage;
            btnViewGrid.Command = m_cmdViewGrid;
            btnToggleSnap.Command = m_cmdToggleSnap;
            btnTogglePageBreaks.Command = m_cmdTogglePageBreaks;
            btnTogglePins.Command = m_cmdTogglePins;
            btnToggleBlockDetails.Command = m_cmdToggleBlockDetails;
            btnToggleBlockTooltips.Command = m_cmdToggleBlockTooltips;
            btnToggleAppArrayRegisterNotation.Command = m_cmdToggleAppArrayRegisterNotation;
            btnDebugStart.Command = m_cmdDebugStart;
            btnDebugStop.Command = m_cmdDebugStop;
            btnDebugAddWatch.Command = m_cmdDebugAddWatch;
            btnDebugLockPins.Command = m_cmdDebugLockPins;
            btnDebugExecuteBlock.Command = m_cmdDebugExecuteBlock;

            #endregion

            #region bind the commands to the methods that "are" the commands
            // view menu commands
            CommandBindings.Add( new CommandBinding( m_cmdViewUp, OnViewUp ) );
            CommandBindings.Add( new CommandBinding( m_cmdZoomIn, OnViewZoomIn ) );
            CommandBindings.Add( new CommandBinding( m_cmdZoomOut, OnViewZoomOut ) );
            CommandBindings.Add( new CommandBinding( m_cmdZoomPage, OnViewZoomPage ) );

            // view options menu commands
            CommandBindings.Add( new CommandBinding( m_cmdViewGrid, OnToggleGrid ) );
            CommandBindings.Add( new CommandBinding( m_cmdToggleSnap, OnToggleSnap ) );
            CommandBindings.Add( new CommandBinding( m_cmdTogglePageBreaks, OnTogglePageBreaks ) );
            CommandBindings.Add( new CommandBinding( m_cmdTogglePins, OnTogglePins ) );
            CommandBindings.Add( new CommandBinding( m_cmdToggleBlockDetails, OnToggleBlockDetails ) );
            CommandBindings.Add( new CommandBinding( m_cmdToggleBlockTooltips, OnToggleBlockTooltips ) );
            CommandBindings.Add( new CommandBinding( m_cmdToggleAppArrayRegisterNotation, OnToggleAppArrayRegisterNotation ) );

            // edit menu commands
            CommandBindings.Add( new CommandBinding( m_cmdEditUndo, OnEditUndo ) );

            #endregion
        }

        /// <summary>
        /// 
        /// </summary>
        private void InitializeMainMenu()
        {
            // wire up the commands in the main menu with the appropriate command objects
            #region assign commands to the main menu items

            menuItemFileNew.Command = ApplicationCommands.New;
            // Menu items reuse the toolbar's command objects where both exist; several bindings
            // below look a command up through the menu item's Command property, which returns that
            // same object.
            menuItemFileOpenFromDisk.Command = m_cmdOpenFromDisk;
            menuItemFileOpenFromDevice.Command = m_cmdOpenFromDevice;
            menuItemFileClose.Command = ApplicationCommands.Close;
            menuItemFileCloseAll.Command = m_cmdCloseAll;
            menuItemFileSaveToDevice.Command = m_cmdSaveToDevice;
            menuItemFileSaveAs.Command = m_cmdSaveAs;
            menuItemFileSave.Command = m_cmdSave;
            menuItemCreateTemplate.Command = m_cmdCreateTemplate;
            menuItemFilePageSetup.Command = m_cmdPageSetup;
            menuItemFilePrint.Command = ApplicationCommands.Print;
            menuItemFileExit.Command = m_cmdExit;

            menuItemEditUndo.Command = m_cmdEditUndo;
            menuItemEditCut.Command = ApplicationCommands.Cut;
            menuItemEditCopy.Command = ApplicationCommands.Copy;
            menuItemEditPaste.Command = ApplicationCommands.Paste;
            menuItemEditDelete.Command = ApplicationCommands.Delete;

            menuItemViewNavigateUp.Command = m_cmdViewUp;
            menuItemViewGridLines.Command = m_cmdViewGrid;
            menuItemViewSnapToGrid.Command = m_cmdToggleSnap;
            menuItemViewPageBreaks.Command = m_cmdTogglePageBreaks;
            menuItemViewPins.Command = m_cmdTogglePins;
            menuItemViewBlockDetails.Command = m_cmdToggleBlockDetails;
            menuItemViewBlockTooltips.Command = m_cmdToggleBlockTooltips;
            menuItemViewAppArrayRegisterNotation.Command = m_cmdToggleAppArrayRegisterNotation;
            menuItemViewZoomPage.Command = m_cmdZoomPage;

            menuItemDebugStart.Command = m_cmdDebugStart;
            menuItemDebugStop.Command = m_cmdDebugStop;
            menuItemDebugAddWatch.Command = m_cmdDebugAddWatch;
            menuItemDebugLockPins.Command = m_cmdDebugLockPins;
            menuItemDebugExecuteBlock.Command = m_cmdDebugExecuteBlock;

            menuItemInternalVariables.Command = m_cmdInternalVariables;
            menuItemCommunicationsSetup.Command = m_cmdCommSetup;
            menuItemOptionsSetup.Command = m_cmdOptionsSetup;
            menuItemValidateProgram.Command = m_cmdValidateProgram;

            // The About and User Guide commands are created only here, so the bindings below reach
            // them through the menu items' Command properties.
            menuItemHelpAbout.Command = new RoutedUICommand( "About", "HelpAbout", typeof( Window ) );
            menuItemHelpUserGuide.Command = new RoutedUICommand( "User Guide", "HelpUserGuide", typeof( Window ) );

            #endregion

            #region bind the commands to the methods that "are" the commands
            // file menu commands
            CommandBindings.Add( new CommandBinding( ApplicationCommands.New, OnFileNew ) );
            CommandBindings.Add( new CommandBinding( menuItemFileOpenFromDisk.Command, OnFileOpen ) );
            CommandBindings.Add( new CommandBinding( menuItemFileOpenFromDevice.Command, OnFileOpenFromDevice ) );
            CommandBindings.Add( new CommandBinding( ApplicationCommands.Close, OnFileClose ) );
            CommandBindings.Add( new CommandBinding( menuItemFileCloseAll.Command, OnFileCloseAll ) );
            CommandBindings.Add( new CommandBinding( menuItemFileSaveToDevice.Command, OnFileSaveToDevice ) );
            CommandBindings.Add( new CommandBinding( menuItemFileExit.Command, OnFileExit ) );
            CommandBindings.Add( new CommandBinding( menuItemFileSaveAs.Command, OnFileSaveAs ) );
            CommandBindings.Add( new CommandBinding( menuItemFileSave.Command, OnFileSave ) );
            CommandBindings.Add( new CommandBinding( menuItemCreateTemplate.Command, OnFileCreateTemplate ) );
            CommandBindings.Add( new CommandBinding( menuItemFilePageSetup.Command, OnFilePageSetup ) );
            CommandBindings.Add( new CommandBinding( ApplicationCommands.PrintPreview, OnFilePrintPreview ) );
            CommandBindings.Add( new CommandBinding( ApplicationCommands.Print, OnFilePrint ) );

            // internal variables menu commands
            CommandBindings.Add( new CommandBinding( m_cmdInternalVariables, OnConfigInternalVariables ) );
            // Setup and validation commands are bound through the menu items that carry them.
            CommandBindings.Add( new CommandBinding( menuItemCommunicationsSetup.Command, OnCommunicationsSetup ) );
            CommandBindings.Add( new CommandBinding( menuItemOptionsSetup.Command, OnOptionsSetup ) );
            CommandBindings.Add( new CommandBinding( menuItemValidateProgram.Command, OnValidateProgram ) );

            // help menu commands
            CommandBindings.Add( new CommandBinding( menuItemHelpUserGuide.Command, OnHelpUserGuide ) );
            CommandBindings.Add( new CommandBinding( menuItemHelpAbout.Command, OnHelpAbout ) );
            #endregion

            // debug menu commands
            CommandBindings.Add( new CommandBinding( menuItemDebugStart.Command, OnDebugStart ) );
            // Debug commands are bound like the others; whether their menu items are enabled is
            // decided each time the submenu opens, in DebugMenuItem_SubmenuOpened.
            CommandBindings.Add( new CommandBinding( menuItemDebugStop.Command, OnDebugStop ) );
            CommandBindings.Add( new CommandBinding( menuItemDebugAddWatch.Command, OnDebugAddWatch ) );
            CommandBindings.Add( new CommandBinding( menuItemDebugLockPins.Command, OnDebugLockPins ) );
            CommandBindings.Add( new CommandBinding( menuItemDebugExecuteBlock.Command, OnDebugExecuteBlock ) );

        }

        /// <summary>
        /// Fills the three toolbox lists: fixed General and function block entries, then one entry
        /// per template file in the templates folder. Each entry pairs a display name with the
        /// block type to create, an image path and a tooltip; template entries also carry their
        /// file path.
        /// </summary>
        private void InitializeToolbox()
        {
            // General
            listBoxGeneral.Items.Add( new ToolBoxItem( "Connector", typeof( Connector ), "images\\Connector.gif", "Connector" ) );
            listBoxGeneral.Items.Add( new ToolBoxItem( "CB Input", typeof( ComplexValueInput ), "images\\CFB_Input.gif", "CB Input" ) );
            listBoxGeneral.Items.Add( new ToolBoxItem( "CB Periodic Input", typeof( ComplexReferenceInput ), "images\\CFB_Input.gif", "CB Periodic Input" ) );
            listBoxGeneral.Items.Add( new ToolBoxItem( "CB Output", typeof( ComplexValueOutput ), "images\\CFB_Output.gif", "CB Output" ) );
            listBoxGeneral.Items.Add( new ToolBoxItem( "CB Periodic Output", typeof( ComplexReferenceOutput ), "images\\CFB_Output.gif", "CB Periodic Output" ) );
            listBoxGeneral.Items.Add( new ToolBoxItem( "Text Box", typeof( TextBoxBlock ), "images\\TextBox.gif", "Text Box" ) );

            // FunctionBlocks
            listBox1.Items.Add( new ToolBoxItem( "Array", typeof( ArrayFunctionBlock ), "images\\Array.gif", "Array Block" ) );
            listBox1.Items.Add( new ToolBoxItem( "Bit", typeof( BitFunctionBlock ), "images\\Bit.gif", "Bit Block" ) );
            listBox1.Items.Add( new ToolBoxItem( "Compare", typeof( CompareFunctionBlock ), "images\\Compare.gif", "Compare Block" ) );
            listBox1.Items.Add( new ToolBoxItem( "Complex", typeof( ComplexFunctionBlock ), "images\\Complex.gif", "Complex Block (empty)" ) );
            listBox1.Items.Add( new ToolBoxItem( "External location", typeof( ExternalLocationFunctionBlock ), "images\\Input.gif", "External Location" ) );
            listBox1.Items.Add( new ToolBoxItem( "Lag", typeof( LagFunctionBlock ), "images\\Lag.gif", "Lag Block" ) );
            listBox1.Items.Add( new ToolBoxItem( "Lead", typeof( LeadFunctionBlock ), "images\\Lead.gif", "Lead Block" ) );
            listBox1.Items.Add( new ToolBoxItem( "Limit", typeof( LimitFunctionBlock ), "images\\Limit.gif", "Limit Block" ) );
            listBox1.Items.Add( new ToolBoxItem( "Math", typeof( MathFunctionBlock ), "images\\Math.gif", "Math Block" ) );
            listBox1.Items.Add( new ToolBoxItem( "Periodic", typeof( PeriodicFunctionBlock ), "images\\Periodic.gif", "Periodic Block" ) );
            listBox1.Items.Add( new ToolBoxItem( "Pulse", typeof( PulseFunctionBlock ), "images\\Pulse.gif", "Pulse Block" ) );
            listBox1.Items.Add( new ToolBoxItem( "Queue", typeof( QueueFunctionBlock ), "images\\Queue.gif", "Queue Block" ) );
            listBox1.Items.Add( new ToolBoxItem( "Ramp", typeof( RampFunctionBlock ), "images\\Ramp.gif", "Ramp Block" ) );
            listBox1.Items.Add( new ToolBoxItem( "Scale", typeof( ScaleFunctionBlock ), "images\\Scale.gif", "Scale Block" ) );
            listBox1.Items.Add( new ToolBoxItem( "Select", typeof( SelectFunctionBlock ), "images\\Select.gif", "Select Block" ) );
            listBox1.Items.Add( new ToolBoxItem( "Variable", typeof( VariableFunctionBlock ), "images\\Variable.gif", "Internal Variable" ) );

            // Templates
            bool bTemplatesFound = false;
            try
            {
                #region load templates
                // Lists only .xml files directly in the folder; Directory.GetFiles throws if the
                // folder is missing, and the catch below logs that.
                String[] strTemplateFiles = Directory.GetFiles( s_strDefaultComplexFunctionTemplatePath, "*.xml" );
                if ( strTemplateFiles.Length > 0 )
                {
                    String strTemplateName;
                    // Length of the folder path. The name drops that many characters plus the
                    // separator and keeps the rest minus four for ".xml": with a 20-character
                    // folder, ".../Pump.xml" is 29 long, so Substring(21, 29 - 20 - 5) gives
                    // "Pump".
                    int iTemplateDir = s_strDefaultComplexFunctionTemplatePath.Length;
                    for ( int iTemplate = 0; iTemplate < strTemplateFiles.Length; iTemplate++ )
                    {
                        // Strip off the directory path and the ".xml"
                        strTemplateName = strTemplateFiles[ iTemplate ].Substring( iTemplateDir + 1,
                                                        strTemplateFiles[ iTemplate ].Length - iTemplateDir - 5 );
                        // Each template is parsed into a throwaway Program before it is listed; a
                        // file that cannot be read throws, which ends the loop and leaves the
                        // templates after it unlisted.
                        Program prog = new Program();
                        using ( FileStream f = new FileStream( strTemplateFiles[ iTemplate ], FileMode.Open, FileAccess.Read, FileShare.Read ) )
                        {
                            XmlArchive archive = new XmlArchive( f, false, this.GetType().Namespace );
                            prog.SerializeAll( archive, String.Empty );
                        }
                        // The entry creates a ComplexFunctionBlock and keeps the template file's
                        // path with it.
                        listBoxTemplate.Items.Add( new ToolBoxItem( strTemplateName,
                                typeof( ComplexFunctionBlock ), "images\\Template.gif", strTemplateName, strTemplateFiles[ iTemplate ] ) );
                    }
                    // Set only after the loop finishes without an exception.
                    bTemplatesFound = true;
                }
                #endregion
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Unable to load templates: {0}", ex.ToString() );
            }
            // With templates, the placeholder text is hidden and shrunk to zero height and margin
            // so it takes no room above the list; AddTemplateToToolbox does the same when a
            // template is created later.
            if ( bTemplatesFound )
            {
                listBoxTemplate.Visibility = Visibility.Visible;
                txtNoTemplates.Visibility = Visibility.Hidden;
                txtNoTemplates.Height = 0.0;
                txtNoTemplates.Margin = new Thickness( 0.0 );
            }
            else
            {
                listBoxTemplate.Visibility = Visibility.Hidden;
                txtNoTemplates.Visibility = Visibility.Visible;
            }

            // All three toolbox groups start expanded.
            expFunctionBlocks.IsExpanded = true;
            expGeneral.IsExpanded = true;
            expTemplates.IsExpanded = true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="item"></param>
        private void AddTemplateToToolbox(ToolBoxItem item)
        {
            // Appends a template saved during this session and switches from the placeholder text
            // to the list, for the case where the folder had no templates at start-up.
            listBoxTemplate.Items.Add( item );
            listBoxTemplate.Visibility = Visibility.Visible;
            txtNoTemplates.Visibility = Visibility.Hidden;
            txtNoTemplates.Height = 0.0;
            txtNoTemplates.Margin = new Thickness( 0.0 );
        }

        /// <summary>
        /// 
        /// </summary>
        private void InitializeRecentFileMenu()
        {
            // Clear out all the old Recent Files menu items
            this.menuItemRecentFiles.Items.Clear();
            // Rebuilt from m_lstRecentFiles on every change; each header holds a full path, which
            // RecentFile_Click passes to OpenFile.
            MenuItem menuItem;
            foreach ( String file in m_lstRecentFiles )
            {
                // Add a new Recent File menu item
                menuItem = new MenuItem();
                menuItem.Header = file;
                menuItemRecentFiles.Items.Add( menuItem );

                menuItem.Click += new RoutedEventHandler( RecentFile_Click );
            }
            // With no recent files the submenu is disabled instead of shown empty.
            menuItemRecentFiles.IsEnabled = m_lstRecentFiles.Count > 0;
        }

        /// <summary>
        /// Connects the property editor's change events and the zoom box's key presses; called once
        /// from Window_Loaded.
        /// </summary>
        private void InitializeEventHandlers()
        {
            // Register as an event handler for all the PropertiesControl's PropertyUpdated events
            this.propControl.PropertyUpdated +=
                new PropertiesControl.PropertyUpdatedDelegate( OnPropertyUpdated );
            this.propControl.InputPinUpdated +=
                new PropertiesControl.InputPinUpdatedDelegate( this.propControl_InputPinUpdated );
            this.propControl.OutputPinUpdated +=
                new PropertiesControl.OutputPinUpdatedDelegate( this.propControl_OutputPinUpdated );

            // Attach the KeyDownEvent for the ZoomPercent TextBox
            this.cboZoom.AddHandler( UIElement.KeyDownEvent, new RoutedEventHandler( CboZoom_OnKeyDown ) );
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="pc"></param>
        public void InitializeCanvas( PageCanvas pc )
        {
            // Register to get PageCanvas Zoom events
            pc.ZoomChanged += new PageCanvas.ZoomChangedHandler( this.Canvas_ZoomChanged );
        }

        #region Zoom Percent and Drawing Canvas Zoom Event Handlers

        /// <summary>
        /// Shows a zoom change made on the canvas in the zoom box.
        /// </summary>
        private void Canvas_ZoomChanged( Double dZoomFactor )
        {
            // Formats the factor as a whole percent: 1.5 becomes "150%" and 0.333 becomes "33%".
            String strZoomPercent = String.Format( "{0:f0}%", dZoomFactor * 100.0 );
            cboZoom.Text = strZoomPercent;
        }
        #endregion

        /// <summary>
        /// 
        /// </summary>
        /// <param name="strFullPath"></param>
        public void AddToRecentFileList( String strFullPath )
        {
            // Find the recent file item in our list (if it exists)
            int idx = -1;
            // Paths are compared by exact string equality, so the same file spelled with other
            // letter case becomes a separate entry.
            for ( int i = 0; i < m_lstRecentFiles.Count; i++ )
            {
                String file = m_lstRecentFiles[ i ];
                if ( file == strFullPath )
                {
                    idx = i;
                    break;
                }
            }

            // If it's already on the list, then remove it
            if ( idx >= 0 )
            {
                m_lstRecentFiles.RemoveAt( idx );
            }

            // Maintain a list of the most recently opened files,
            // bumping the list count but keeping only the last five.
            // Put the most recent filename at the front of the line.
            m_lstRecentFiles.Insert( 0, strFullPath );
            // Example with entries A to E: adding C removes it and reinserts it in front, giving
            // C, A, B, D, E; adding a new F gives six entries and this loop drops E.
            while ( m_lstRecentFiles.Count > c_iMaxRecentFiles )
            {
                m_lstRecentFiles.RemoveAt( m_lstRecentFiles.Count - 1 );
            }

            // Initialize the Recent File Menu
            InitializeRecentFileMenu();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosed( EventArgs e )
        {
            // Runs only after Window_Closing let the close go ahead, so m_strLastFileLoaded has
            // already been restored there and is what SavePreferences writes. The tip is a
            // separate top-level window and is closed explicitly.
            base.OnClosed( e );

            // close the tool tip window
            CloseTip();

            // save any user preferences
            SavePreferences();
            Console.WriteLine("Application stopped.");
        }

        /// <summary>
        /// Asks the user once. No returns false and changes nothing; Yes signals the monitor worker
        /// to stop, leaves debugging mode and returns true even if stopping throws, so the caller
        /// carries on closing.
        /// </summary>
        public bool StopDebuggingIfUserApproves()
        {
            MessageBoxResult res = MessageBox.Show( "Do you want to stop debugging?", "EZ Block Builder", MessageBoxButton.YesNo, MessageBoxImage.Exclamation );
            if ( res == MessageBoxResult.No )
                return false;
            else
            {
                try
                {
                    // Stops the monitor loop as Debug > Stop does, before debugging ends.
                    m_evtCancelMonitor.Set();
                    StopDebugging();
                }
                catch ( Exception ex )
                {
                    Console.WriteLine( "An error occured while attempting to stop debugging: {0}", ex.Message );
                }
                return true;
            }
        }

        /// <summary>
        /// Closing passes two gates: a debugging session the user chooses to keep, then an unsaved
        /// program whose save prompt is cancelled, either of which cancels the close. Only after
        /// that is the monitor signalled to stop, the device connection disposed and the temporary
        /// files deleted.
        /// </summary>
        private void Window_Closing( object sender, CancelEventArgs e )
        {
            // If a program is being debugged, then ask the user if they want
            // to cancel closing the window and instead stop debugging.
            if ( m_programCurrentlyBeingDebugged != null )
            {
                if ( !StopDebuggingIfUserApproves() )
                {
                    e.Cancel = true;
                    return;
                }
            }

            // Cancel any value monitoring
            try
            {
                // Closing the files clears the last file, which the preferences save on exit.
                String strLastFileLoaded = m_strLastFileLoaded;
                // Closes every tab in turn, prompting to save each modified program.
                CloseAllFiles();
                m_strLastFileLoaded = strLastFileLoaded;
                // A program left open means the user cancelled its save prompt: the window stays.
                if ( CurrentProgram != null )
                {
                    e.Cancel = true;
                    return;
                }

                // Stops the monitor loop before the device connection is disposed.
                m_evtCancelMonitor.Set();

                // Only one connection is disposed, the local device taking precedence over the
                // remote one.
                if ( Communications.DeviceComm.LocalDevice != null )
                {
                    Communications.DeviceComm.LocalDevice.Dispose();
                }
                else if ( Communications.DeviceComm.RemoteDevice != null )
                {
                    Communications.DeviceComm.RemoteDevice.Dispose();
                }
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Unable to dispose of device connection in main window close handler: {0}", ex.ToString() );
            }

            // Reached on every close that was not cancelled, also after a failure above was
            // logged.
            DeleteTempFiles();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="prog"></param>
        /// <param name="strFilename"></param>
        /// <param name="bShowInTab">False only makes the program current so that it can be loaded:
        /// no tab, recent file entry or last file.</param>
        public void SetCurrentProgram( Program prog, String strFilename, bool bShowInTab = true )
        {
            // A fresh ProgramControl is made for the program; the CurrentProgram setter then wires
            // it to the tree view and the canvas.
            CurrentProgramControl = new ProgramControl();
            CurrentProgram = prog;
            // With bShowInTab false the program becomes current without pin synchronization,
            // title, tab, recent entry or last file.
            if ( !bShowInTab )
            {
                return;
            }

            CurrentProgram.SynchronizePinAddresses();

            UpdateTitleBar();
            AddTabIfNeeded();

            // The recent file entry uses the program's own full path, while the last file
            // preference takes strFilename as passed.
            AddToRecentFileList( CurrentProgram.ProgramFileFullPath );

            m_strLastFileLoaded = strFilename;
        }

        /// <summary>
        /// 
        /// </summary>
        private void NewFile()
        {
            Program program = new Program();
            program.ProgramName = c_strDefaultProgramName;
            // Gives the new program its default alias and profile settings before it is shown.
            program.SetAliasAndProfileDefaults();

            CurrentProgramControl = new ProgramControl();
            CurrentProgram = program;

            UpdateTitleBar();

            // Always adds and selects a new tab, even when an untitled program is already open.
            CreateNewProgramControlTab( CurrentProgramControl );
            CurrentProgramControl.ZoomPage();

            // An unsaved new program is not remembered as the last file, so the next start creates
            // a new program again unless another file is opened later.
            m_strLastFileLoaded = "";
        }

        /// <summary>
        /// 
        /// </summary>
        private void CloseAllFiles()
        {
            // If a program is being debugged, then ask the user if they want
            // to cancel closing the window and instead stop debugging. All tabs close, so the
            // debugged program counts even when another tab is selected.
            if ( ProgramBeingDebugged != null )
            {
                if ( !StopDebuggingIfUserApproves() )
                {
                    return;
                }
            }

            // Closes the selected tab again and again. HandleDirtyBit returns false when the user
            // cancels the save prompt, which stops the loop with that program still open, and
            // Window_Closing reads that as a cancelled close; otherwise the loop ends once
            // removing the last tab leaves CurrentProgram null.
            while ( CurrentProgram != null )
            {
                if ( CurrentProgram != null && CurrentProgram.HandleDirtyBit() )
                {
                    DeleteTabIfNeeded();
                    UpdateTitleBar();
                    m_strLastFileLoaded = "";
                }
                else
                    break;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private void SaveAs()
        {
            // SaveFileAs returns true when the program got a new name or path; only then are the
            // last file, the title bar and the tab header refreshed.
            bool bProgramNameChanged = CurrentProgram.SaveFileAs();
            if ( bProgramNameChanged )
            {
                m_strLastFileLoaded = CurrentProgram.ProgramFileFullPath;
                UpdateTitleBar();
                UpdateTabName();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="strFilename"></param>
        public void OpenFile( String strFilename )
        {
            // Loads a program file into a new ProgramControl and shows it, either in a new tab or
            // by switching to the tab that already has the same path. Read errors are shown in a
            // message box and not thrown to the caller.
            try
            {
                Program prog = new Program();

                CurrentProgramControl = new ProgramControl();
                CurrentProgram = prog;

                prog.LoadFile( strFilename, null );
                // Assigning null and then the program again runs the CurrentProgram setter with
                // the loaded content, so the tree view and canvas show what LoadFile read.
                if ( CurrentProgram != null )
                {
                    CurrentProgram = null;
                }
                CurrentProgram = prog;

                CurrentProgram.SynchronizePinAddresses();

                UpdateTitleBar();
                // If another tab already holds this path, that tab is selected and the program
                // just loaded is dropped; the next call then makes the tab's own control current
                // again.
                AddTabIfNeeded();
                // Selecting the tab already selected raises no selection change.
                MakeSelectedTabCurrent();

                // The recent file list gets the path stored in the program, while the last file
                // preference below takes the name as passed.
                AddToRecentFileList( CurrentProgram.ProgramFileFullPath );

                m_strLastFileLoaded = strFilename;
            }
            catch ( XmlArchiveException ex )
            {
                Trace.WriteLine( String.Format( "Attempted to read an invalid program file.  Exception:\n{0}", ex.ToString() ) );
                Console.WriteLine( "Attempted to read an invalid program file");
                System.Windows.MessageBox.Show( "Attempted to read an invalid program file",
                    "EZ Block Builder", MessageBoxButton.OK, MessageBoxImage.Error );
            }
            catch ( System.IO.DirectoryNotFoundException ex )
            {
                // DirectoryNotFoundException derives from IOException, so it must be caught before
                // the general IOException handler to get its own message.
                String strErrorMsg = String.Format("Directory not found.\n\n{0}", ex.Message);
                System.Windows.MessageBox.Show(strErrorMsg,
                    "EZ Block Builder", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch ( System.IO.IOException ex )
            {
                // Other file errors, such as a locked file, show the exception's own message.
                System.Windows.MessageBox.Show( ex.Message,
                    "EZ Block Builder", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch ( Exception ex )
            {
                System.Windows.MessageBox.Show( ex.Message,
                    "EZ Block Builder", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RecentFile_Click( Object sender, EventArgs e )
        {
            // The header holds the full path placed there by InitializeRecentFileMenu.
            MenuItem mi = (MenuItem)sender;
            // A failed open reports its error inside OpenFile and returns here normally.
            OpenFile( mi.Header.ToString() );
            UpdateTitleBar();
            AddTabIfNeeded();
        }

        /// <summary>
        /// Updates the name of the selected tab; when called from another thread the update is
        /// dispatched to the UI thread.
        /// </summary>
        public void UpdateTabName()
        {
            if ( tabControl.Dispatcher.Thread == System.Threading.Thread.CurrentThread )
            {
                // Sets the header to the program name with "*" appended when modified, e.g.
                // "Pump*"; this replaces the TextBlock header from CreateNewProgramControlTab, and
                // with it the path tooltip, by plain text.
                if ( CurrentProgram != null && tabControl.SelectedItem != null )
                {
                    ( (ProgramTabItem)tabControl.SelectedItem ).Header = CurrentProgram.ProgramName;
                    if ( CurrentProgram.Modified )
                    {
                        ProgramTabItem tiSelected = (ProgramTabItem)tabControl.SelectedItem;
                        tiSelected.Header += "*";
                    }
                }
            }
            else
            {
                // Queued without waiting, so the header changes after the calling thread has moved
                // on.
                tabControl.Dispatcher.BeginInvoke( DispatcherPriority.Normal, new UpdateTabNameDelegate( UpdateTabName ) );
            }
        }

        /// <summary>
        /// Updates the title bar; when called from another thread the update is
        /// dispatched to the UI thread.
        /// </summary>
        public void UpdateTitleBar()
        {
            if ( Window.Dispatcher.Thread == System.Threading.Thread.CurrentThread )
            {
                if ( CurrentProgram != null )
                {
                    // Example: a modified program named Pump that is under debug gives "Pump
                    // (Debugging)* - " followed by the application name.
                    String strTitle = CurrentProgram.ProgramName;
                    if ( CurrentProgram == m_programCurrentlyBeingDebugged )
                    {
                        strTitle += " (Debugging)";
                    }

                    if ( CurrentProgram.Modified )
                    {
                        Title = String.Format( "{0}* - {1}", strTitle, "EZ Block Builder" );
                    }
                    else
                    {
                        Title = String.Format( "{0} - {1}", strTitle, "EZ Block Builder" );
                        // The status bar text is set only on this unmodified branch.
                        StatusText.Text = CurrentProgram.ProgramName;
                    }
                }
                else
                {
                    Title = "EZ Block Builder";
                }
            }
            else
            {
                // Queued on the UI thread without waiting, like UpdateTabName.
                Window.Dispatcher.BeginInvoke( DispatcherPriority.Normal, new UpdateTitleBarDelegate( UpdateTitleBar ) );
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFileNew( object sender, ExecutedRoutedEventArgs e )
        {
            NewFile();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFileOpen( object sender, ExecutedRoutedEventArgs e )
        {
            // Call OpenFileDialog
            bool? res = m_openFileDialog.ShowDialog();
            // Tile numbering is reset whether or not the dialog was confirmed.
            Tile.ResetTileNumbering();

            if ( res.HasValue && res.Value )
            {
                // Open all selected program files, 
                // calling the OpenFile function for each filename
                String strFilename;
                // Files open one after another, each in its own tab, so the last file that opens
                // ends up selected and current.
                foreach ( String file in m_openFileDialog.FileNames )
                {
                    strFilename = file;
                    OpenFile( strFilename );
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFileOpenFromDevice( object sender, ExecutedRoutedEventArgs e )
        {
            // Creates an untitled program first when no tab is open.
            if ( Window.CurrentProgram == null )
            {
                NewFile();
            }

            // pause any ongoing debug polling while performing other communications tasks...
            OnDebugPause();

            // Polling is held for the length of this modal dialog so the dialog's device traffic
            // does not run alongside a poll; OnDebugResume lets polling continue afterwards.
            LoadFileFromDeviceWindow loadFileFromDevice = new LoadFileFromDeviceWindow( true );
            loadFileFromDevice.ShowDialog();

            // restart debug polling if it was already running...
            OnDebugResume();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFileClose( object sender, ExecutedRoutedEventArgs e )
        {
            // If a program is being debugged, then ask the user if they want
            // to cancel closing the window and instead stop debugging.
            if ( CurrentProgram != null && CurrentProgram == ProgramBeingDebugged )
            {
                if ( !StopDebuggingIfUserApproves() )
                {
                    return;
                }
            }

            // Only the selected tab is closed; a cancelled save prompt leaves it open.
            if ( CurrentProgram != null && CurrentProgram.HandleDirtyBit() )
            {
                DeleteTabIfNeeded();
                UpdateTitleBar();
                m_strLastFileLoaded = "";
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFileCloseAll( object sender, ExecutedRoutedEventArgs e )
        {
            CloseAllFiles();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFileSave( object sender, ExecutedRoutedEventArgs e )
        {
            if ( CurrentProgram != null )
            {
                // A named program is saved in place, getting a path in the default configuration
                // folder if it has none yet; an unnamed program goes through SaveAs instead.
                if ( CurrentProgram.ProgramName != null && CurrentProgram.ProgramName.Length > 0 )
                {
                    // Example: ProgramName "Pump" with a null or empty path becomes the default
                    // configuration folder followed by "\Pump.xml".
                    if ( CurrentProgram.ProgramFileFullPath == null ||
                        ( CurrentProgram.ProgramFileFullPath != null && CurrentProgram.ProgramFileFullPath.Length == 0 ) )
                    {
                        CurrentProgram.ProgramFileFullPath = String.Format( "{0}\\{1}.xml",
                            Program.DefaultConfigurationFilePath, CurrentProgram.ProgramName );
                    }
                    // The extension check ignores case, so "Pump.XML" is kept as it is while
                    // "Pump" becomes "Pump.xml".
                    if ( !CurrentProgram.ProgramFileFullPath.EndsWith( ".xml", StringComparison.CurrentCultureIgnoreCase ) )
                    {
                        CurrentProgram.ProgramFileFullPath += ".xml";
                    }
                    CurrentProgram.SaveFile();
                }
                else
                {
                    SaveAs();
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFileSaveAs( object sender, ExecutedRoutedEventArgs e )
        {
            if ( CurrentProgram != null )
            {
                SaveAs();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFileSaveToDevice( object sender, ExecutedRoutedEventArgs e )
        {
            if ( CurrentProgram != null )
            {
                // Before saving to the device, validate the memory.  Any pins that are required will appear in that window.
                // Uers may choose to continue saving the program to the remote device.
                Nullable<bool> bValidationCancelled = true;
                // Validation runs first; an empty result leads straight to the save dialog.
                List<ValidationItem> validationItems = CurrentProgram.ValidateProgram();
                if ( validationItems.Count > 0 )
                {
                    // Display required pin dialog.
                    ProgramValidationWindow dlgProgValidation = new ProgramValidationWindow( CurrentProgram, validationItems, true );
                    bValidationCancelled = dlgProgValidation.ShowDialog();
                }

                // The save goes ahead only when this is true: it starts true for a program with no
                // validation items and otherwise holds the validation window's result, so closing
                // that window any way that does not return true stops the save.
                if ( bValidationCancelled == true )
                {
                    // pause any ongoing debug polling while performing other communications tasks...
                    OnDebugPause();

                    SaveFileToDeviceWindow saveFileToDevice = new SaveFileToDeviceWindow();
                    saveFileToDevice.ShowDialog();

                    // restart debug polling if it was already running...
                    OnDebugResume();
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFileCreateTemplate( object sender, ExecutedRoutedEventArgs e )
        {
            if ( CurrentProgram != null )
            {
                #region save template dialog
                // Save the loaded function block to disk as a template from which users can create
                // by dragging/copying and pasting from the tempalte toobox
                Program prog = new Program();
                // The template program takes the canvas's complex function block as its content.
                prog.ComplexFunctionBlock = this.CurrentProgramControl.Canvas.ComplexFunctionBlock;

                SaveFileDialog saveTemplateFile = new SaveFileDialog();
                saveTemplateFile.Filter = "Templates (*.xml)|*.xml|All files (*.*)|*.*";
                saveTemplateFile.DefaultExt = "xml";
                saveTemplateFile.Title = "Create Template File";
                saveTemplateFile.InitialDirectory = MainWindow.s_strDefaultComplexFunctionTemplatePath;
                // The file name is proposed from the block's name.
                saveTemplateFile.FileName = prog.ComplexFunctionBlock.Name;
                bool? bFileSelected = saveTemplateFile.ShowDialog( Application.Current.MainWindow );
                #endregion

                // Proceeds only when the dialog returned true with a non-empty file name.
                if ( saveTemplateFile.FileName != "" && bFileSelected == true )
                {
                    FileStream stream = null;
                    try
                    {
                        // The program name is the chosen file name without extension: "Mixer.xml"
                        // gives "Mixer", which also becomes the toolbox entry's name.
                        prog.ProgramName = System.IO.Path.GetFileNameWithoutExtension( saveTemplateFile.SafeFileName );
                        String strFilePath = saveTemplateFile.FileName;

                        // FileMode.Create overwrites an existing template of the same name. The
                        // stream is closed below, also when serialization fails.
                        stream = new FileStream( strFilePath, FileMode.Create, FileAccess.Write, FileShare.None );
                        XmlArchive archive = new XmlArchive( stream, true, prog.ComplexFunctionBlock.GetType().Namespace );
                        prog.SerializeAll( archive, String.Empty );
                        // The toolbox entry is added only once serializing succeeded, so a failed
                        // save leaves the toolbox unchanged.
                        AddTemplateToToolbox( new ToolBoxItem( prog.ProgramName, typeof( ComplexFunctionBlock ), "images\\Template.gif", prog.ProgramName, strFilePath ) );
                    }
                    catch ( DirectoryNotFoundException ex1 )
                    {
                        String strErrorMsg = String.Format("Directory not found.\n\n{0}", ex1.Message);
                        System.Windows.MessageBox.Show( strErrorMsg,
                            "EZ Block Builder", MessageBoxButton.OK, MessageBoxImage.Error );
                    }
                    catch ( System.UnauthorizedAccessException ex2 )
                    {
                        System.Windows.MessageBox.Show( ex2.Message,
                            "EZ Block Builder", MessageBoxButton.OK, MessageBoxImage.Error );
                    }
                    catch ( System.IO.IOException ex3 )
                    {
                        System.Windows.MessageBox.Show( ex3.Message,
                            "EZ Block Builder", MessageBoxButton.OK, MessageBoxImage.Error );
                    }
                    catch ( Exception ex4 )
                    {
                        System.Windows.MessageBox.Show( ex4.Message,
                            "EZ Block Builder", MessageBoxButton.OK, MessageBoxImage.Error );
                    }
                    finally
                    {
                        if ( stream != null )
                            stream.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFilePageSetup( object sender, ExecutedRoutedEventArgs e )
        {
            // Shows the page setup dialog for the current complex block. Sizes and margins are
            // kept in device-independent units on the block and shown in inches, divided by
            // Constants.WPF_Dpi on the way in and multiplied by it on the way out.
            if ( CurrentProgramControl != null && CurrentProgramControl.Canvas.ComplexFunctionBlock != null )
            {
                PageSetupWindow dlgPageSetup = new PageSetupWindow();
                ComplexFunctionBlock cfb = CurrentProgramControl.Canvas.ComplexFunctionBlock;

                if ( Window.CurrentProgramControl != null )
                {
                    dlgPageSetup.DrawingPageWidthInches = cfb.DrawingPageWidth / Constants.WPF_Dpi;
                    dlgPageSetup.DrawingPageHeightInches = cfb.DrawingPageHeight / Constants.WPF_Dpi;

                    dlgPageSetup.BlockScaleFactor = cfb.BlockScale;

                    dlgPageSetup.PaperSize = cfb.PaperSize;
                    dlgPageSetup.PaperOrientationIsLandscape = cfb.PrinterPageIsLandscape;
                    dlgPageSetup.FitToPrinterPage = cfb.FitToPrinterPaper;

                    dlgPageSetup.MarginLeftInches = cfb.PrintMarginLeft / Constants.WPF_Dpi;
                    dlgPageSetup.MarginRightInches = cfb.PrintMarginRight / Constants.WPF_Dpi;
                    dlgPageSetup.MarginTopInches = cfb.PrintMarginTop / Constants.WPF_Dpi;
                    dlgPageSetup.MarginBottomInches = cfb.PrintMarginBottom / Constants.WPF_Dpi;
                }

                // Cancelling the dialog leaves the block's settings as they were.
                Nullable<bool> dlgResult = dlgPageSetup.ShowDialog();

                if ( dlgResult != null )
                {
                    if ( dlgResult.Value && CurrentProgramControl != null )
                    {
                        if ( cfb.DrawingPageHeight != dlgPageSetup.DrawingPageHeightInches ||
                             cfb.DrawingPageWidth != dlgPageSetup.DrawingPageWidthInches )
                        {
                            cfb.DrawingPageWidth = dlgPageSetup.DrawingPageWidthInches * Constants.WPF_Dpi;
                            cfb.DrawingPageHeight = dlgPageSetup.DrawingPageHeightInches * Constants.WPF_Dpi;

                            cfb.PaperSize = dlgPageSetup.PaperSize;
                            cfb.PrinterPageIsLandscape = dlgPageSetup.PaperOrientationIsLandscape;
                            cfb.FitToPrinterPaper = dlgPageSetup.FitToPrinterPage;

                            cfb.PrintMarginLeft = dlgPageSetup.MarginLeftInches * Constants.WPF_Dpi;
                            cfb.PrintMarginRight = dlgPageSetup.MarginRightInches * Constants.WPF_Dpi;
                            cfb.PrintMarginTop = dlgPageSetup.MarginTopInches * Constants.WPF_Dpi;
                            cfb.PrintMarginBottom = dlgPageSetup.MarginBottomInches * Constants.WPF_Dpi;

                            // The canvas is resized to the new page and then zoomed to the whole
                            // page.
                            CurrentProgramControl.Canvas.UpdatePageSize();
                            CurrentProgramControl.ZoomPage();
                        }

                        // A new block scale changes the size of every block, so page size, tiles
                        // and connector routes are all recomputed before the redraw.
                        if ( cfb.BlockScale != dlgPageSetup.BlockScaleFactor )
                        {
                            cfb.BlockScale = dlgPageSetup.BlockScaleFactor;
                            CurrentProgramControl.Canvas.UpdatePageSize();
                            CurrentProgramControl.Canvas.UpdateTiles();
                            CurrentProgramControl.Canvas.RerouteAllConnectors();
                            CurrentProgramControl.Redraw();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFilePrintPreview( object sender, ExecutedRoutedEventArgs e )
        {
            if ( CurrentProgramControl != null && CurrentProgramControl.Canvas.ComplexFunctionBlock != null )
            {
                PrintPreviewWindow dlgPrintPreview = new PrintPreviewWindow();
                dlgPrintPreview.ShowDialog();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFilePrint( object sender, ExecutedRoutedEventArgs e )
        {
            if ( CurrentProgramControl != null && CurrentProgramControl.Canvas.ComplexFunctionBlock != null )
            {
                System.Windows.Controls.PrintDialog dlgPrint = new System.Windows.Controls.PrintDialog();

                ComplexFunctionBlock cfb = CurrentProgramControl.Canvas.ComplexFunctionBlock;

                // The print dialog opens with the orientation stored in the block's page setup.
                if ( cfb.PrinterPageIsLandscape )
                {
                    dlgPrint.PrintTicket.PageOrientation = System.Printing.PageOrientation.Landscape;
                }
                else
                {
                    dlgPrint.PrintTicket.PageOrientation = System.Printing.PageOrientation.Portrait;
                }

                // Only a confirmed print dialog prints; a cancelled one returns false and nothing
                // changes.
                Nullable<bool> dlgResult = dlgPrint.ShowDialog();
                if ( dlgResult != null )
                {
                    if ( dlgResult.Value == true )
                    {
                        // Page breaks are hidden for printing and the canvas's own setting is put
                        // back afterwards.
                        bool bShowPageBreaks = CurrentProgramControl.Canvas.ShowPageBreaks;
                        CurrentProgramControl.ShowPageBreaks( false );

                        // Splits the drawing page into printer pages of the block's printer page
                        // size.
                        DrawingPagePaginator paginator = new DrawingPagePaginator( CurrentProgramControl.Canvas.DrawingPage, cfb.PrinterPageSize );
                        // Transform and grid setting are kept before printing and restored after,
                        // with the clip cleared, so the on-screen page looks as it did before the
                        // print.
                        Transform xformOriginal = CurrentProgramControl.Canvas.DrawingPage.Transform;
                        Boolean bShowGrid = CurrentProgramControl.Canvas.ShowGrid;

                        // The string is the job name passed to the print queue.
                        dlgPrint.PrintDocument( paginator, "Printer Test" );

                        CurrentProgramControl.Canvas.ShowGrid = bShowGrid;
                        CurrentProgramControl.Canvas.DrawingPage.Transform = xformOriginal;
                        CurrentProgramControl.Canvas.DrawingPage.Clip = null;

                        CurrentProgramControl.ShowPageBreaks( bShowPageBreaks );
                    }
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFileExit( object sender, ExecutedRoutedEventArgs e )
        {
            // Goes through Window_Closing, so the debug and save prompts still apply.
            Close();
        }

        /// <summary>
        /// Starts polling the device for debug values in the background
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnStartMonitoring( object sender, ExecutedRoutedEventArgs e )
        {
            try
            {
                if ( CurrentProgram != null )
                {
                    Nullable<bool> bToContinue = true;
                    if ( bToContinue == true )
                    {
                        // A new worker is made for each start; its handlers are removed again in
                        // RunWorkerCompleted_MonitorDeviceValues.
                        m_bgwValueMonitor = new BackgroundWorker();
                        m_bgwValueMonitor.WorkerSupportsCancellation = true;
                        m_bgwValueMonitor.DoWork += new DoWorkEventHandler( DoWork_MonitorDeviceValues );
                        m_bgwValueMonitor.RunWorkerCompleted += new RunWorkerCompletedEventHandler( RunWorkerCompleted_MonitorDeviceValues );

                        Communications.ConnectToDevice();

                        // Clears every variable registered on the device and refreshes the watch
                        // panel before the worker configures polling.
                        if ( Communications.IsConnected && X_Series_Comm.XSeriesComm.Device != null )
                        {
                            X_Series_Comm.XSeriesComm.Device.RemoveAllVariables();
                            UpdateWatchWindow();
                        }

                        Boolean bAppFound;
                        // Fetches the device's applications filtered to the operations app ID; the
                        // entry at the selected application's Instance is passed to the worker as
                        // its argument.
                        List<DeviceApplication> lstDeviceApps = Communications.GetFilteredAppTable( new int[] { Constants.OperationsAppID }, false,
                                                                    out bAppFound );
                        m_bgwValueMonitor.RunWorkerAsync( lstDeviceApps[ (int)DebugApp.Instance ] );
                    }
                }
            }
            catch ( Exception ex )
            {
                // Failures here are only logged; debugging mode stays on without a polling worker.
                Console.WriteLine( String.Format( "Error while attempting to start value monitoring: {0}", ex.ToString() ) );
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnStopMonitoring( object sender, ExecutedRoutedEventArgs e )
        {
            // Only signals the worker; it sees the cancel at its next wait and returns on its own.
            m_evtCancelMonitor.Set();
        }

        /// <summary>
        /// Polls the device for debug values until monitoring is cancelled
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DoWork_MonitorDeviceValues( object sender, DoWorkEventArgs e )
        {
            try
            {
                // Runs on the worker thread: it reads the poll interval, connects, registers the
                // output pins to poll, then loops waiting on the three events with the interval as
                // timeout, polling only on a timeout while not on hold.
                DeviceApplication da = ( DeviceApplication )e.Argument;
                // Default interval of 5 seconds; a whole number in the DebugPollIntervalInSeconds
                // setting replaces it, e.g. "2" polls every two seconds, while text that does not
                // parse keeps 5.
                int iDelay = 5;
                try
                {
                    // Use the interval specified in the settings file if there is one
                    int iResult = 0;
                    if ( int.TryParse( FunctionBlockDesigner.Properties.Settings.Default.DebugPollIntervalInSeconds, out iResult ) )
                    {
                        iDelay = iResult;
                    }
                }
                catch ( Exception ex )
                {
                    Console.WriteLine( "Unable to set default poll interval from settings file, using default of 5 seconds: {0}", ex.ToString() );
                    iDelay = 5;
                }
                TimeSpan timeInterval = new TimeSpan( 0, 0, iDelay );

                // WaitAny returns the index of the event that fired, so this order matches the
                // case labels below: 0 cancel, 1 hold, 2 resume.
                WaitHandle[] waitHandles = new WaitHandle[ 3 ];
                waitHandles[ 0 ] = m_evtCancelMonitor;
                waitHandles[ 1 ] = m_evtHoldMonitor;
                waitHandles[ 2 ] = m_evtResumeMonitor;

                // Flag used to perform shutdown functions (The AutoResetEvent does not work well)
                Boolean bStopMonitor = false;

                // flag used to monitor polling paused or running state
                Boolean bToMonitor = true;

                Communications.ConnectToDevice();
                if ( Communications.IsConnected && X_Series_Comm.XSeriesComm.Device != null )
                {
                    // Start with an empty list of variables before configuring anything
                    X_Series_Comm.XSeriesComm.Device.RemoveAllVariables();

                    // First, configure the function block output pins for monitoring
                    Communications.ConfigureFBOutputValuePolling( da.AppID, da.Instance, Window.CurrentProgram.ComplexFunctionBlock );

                    // One-time thread wait timout avoids lengthy monitor offset after start button pressed
                    waitHandles[1].WaitOne(1);

                    // Because m_evtHoldMonitor is an AutoResetEvent, the one-millisecond wait
                    // above also consumes a hold signalled earlier, so polling starts in the
                    // running state. The loop ends on worker cancellation or the cancel event.
                    while ( !m_bgwValueMonitor.CancellationPending && bStopMonitor == false )
                    {
                        // First, wait for one of the monitor thread events
                        switch ( WaitHandle.WaitAny( waitHandles, timeInterval, false ) )
                        {
                            case 0:
                                // m_evtCancelMonitor has been Set
                                bStopMonitor = true;
                                e.Cancel = true;
                                break;
                            case 1:
                                // m_evtHoldMonitor has been Set - stop polling until monitoring is resumed
                                bToMonitor = false;
                                break;
                            case 2:
                                // m_evtResumeMonitor has been Set - resume polling
                                bToMonitor = true;
                                break;
                            // WaitAny returns WaitHandle.WaitTimeout when nothing fires within the
                            // interval, which lands here.
                            default:
                                // Timeout: poll the values
                                if ( bToMonitor && !m_bPollInProgress )
                                {
                                    // The UI thread takes the same lock while editing the watch
                                    // and locked pin lists, so a poll never sees a list half
                                    // changed; OnDebugPause also takes it, which makes it wait for
                                    // a running poll.
                                    lock ( CurrentProgramControl.Program.objDebugListLock )
                                    {
                                        m_bPollInProgress = true;
                                        Communications.PollDebugValues( Window.CurrentProgramControl, m_bRebuildDebugLists );
                                        // The rebuild flag is cleared once used; UI handlers set
                                        // it again whenever the watch or locked lists change.
                                        m_bRebuildDebugLists = false;
                                        m_bPollInProgress = false;
                                    }
                                }
                                break;
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Monitor thread failed. Exception:{0}", ex.ToString() );
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RunWorkerCompleted_MonitorDeviceValues( Object sender, RunWorkerCompletedEventArgs e )
        {
            Console.WriteLine("RunWorkerCompleted_MonitorDeviceValues");
            // Both handlers are detached; the worker object stays in m_bgwValueMonitor until the
            // next start replaces it.
            m_bgwValueMonitor.DoWork -= new DoWorkEventHandler( DoWork_MonitorDeviceValues );
            m_bgwValueMonitor.RunWorkerCompleted -= new RunWorkerCompletedEventHandler( RunWorkerCompleted_MonitorDeviceValues );
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnViewUp( object sender, ExecutedRoutedEventArgs e )
        {
            // Navigation happens only when the property editor's uncommitted values validate; the
            // editor is cleared first so it no longer targets a block of the level being left.
            if ( PropertySettingsAreValid() )
            {
                OnFunctionBlockSelected( null );
                CurrentProgramControl.ViewUp();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnViewZoomIn( object sender, ExecutedRoutedEventArgs e )
        {
            CurrentProgramControl.ZoomIn();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnViewZoomOut( object sender, ExecutedRoutedEventArgs e )
        {
            CurrentProgramControl.ZoomOut();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnViewZoomPage( object sender, ExecutedRoutedEventArgs e )
        {
            CurrentProgramControl.ZoomPage();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnToggleGrid( object sender, ExecutedRoutedEventArgs e )
        {
            // The property flips the field and both checked states; the new value is then pushed
            // to the current tab's control.
            ShowGrid = !m_bShowGrid;
            CurrentProgramControl.ShowGrid( m_bShowGrid );
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnToggleSnap( object sender, ExecutedRoutedEventArgs e )
        {
            SnapToGrid = !m_bSnapToGrid;
            CurrentProgramControl.SnapToGrid( m_bSnapToGrid );
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnTogglePageBreaks( object sender, ExecutedRoutedEventArgs e )
        {
            ShowPageBreaks = !m_bShowPageBreaks;
            CurrentProgramControl.ShowPageBreaks( m_bShowPageBreaks );
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnTogglePins( object sender, ExecutedRoutedEventArgs e )
        {
            ShowPins = !m_bShowPins;
            CurrentProgramControl.ShowPins( m_bShowPins );
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnToggleBlockDetails( object sender, ExecutedRoutedEventArgs e )
        {
            ShowBlockDetails = !m_bShowBlockDetails;
            CurrentProgramControl.ShowBlockDetails( m_bShowBlockDetails );
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnToggleBlockTooltips( object sender, ExecutedRoutedEventArgs e )
        {
            // The flag lives in the settings object, so the change applies at once and is written
            // to disk with the other preferences on close.
            IsTipEnabled = !IsTipEnabled;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnEditUndo( object sender, ExecutedRoutedEventArgs e )
        {
            Undo();
        }

        /// <summary>
        /// Rebuilds the program from its undo data into a new Program and ProgramControl and puts
        /// the new control into the selected tab. Undo data, path, name and Instance are carried
        /// over; everything else comes from LoadUndoState.
        /// </summary>
        private void Undo()
        {
            // The property editor would go on editing a block of the program being replaced.
            OnFunctionBlockSelected( null );
            // With nothing to undo the program stays as it is.
            if ( CurrentProgram != null && CurrentProgram.m_Undo.m_stkUndoStreams.Count > 0 )
            {
                Tile.ResetTileNumbering();

                // A new program is built rather than the current one changed in place.
                Program p = new Program();

                // Copies the undo data into the new program, which LoadUndoState then reads.
                CurrentProgram.m_Undo.CopyTo( p.m_Undo );
                p.ProgramFileFullPath = CurrentProgram.ProgramFileFullPath;
                p.ProgramName = CurrentProgram.ProgramName;
                p.Instance = CurrentProgram.Instance;

                // The control's Program is set directly, not through the CurrentProgram setter, so
                // the tree view and canvas are refreshed only after the state is loaded.
                CurrentProgramControl = new ProgramControl();
                CurrentProgramControl.Program = p;
                p.LoadUndoState();

                if ( CurrentProgram != null )
                {
                    CurrentProgram = null;
                }

                // As in OpenFile, null and then the program run the setter's refresh with the
                // restored content.
                CurrentProgram = p;
                CurrentProgram.SynchronizePinAddresses();

                UpdateTitleBar();

                // Undo replaces the control inside the selected tab. A new tab is made only when
                // there is none.
                SetProgramInTabIfNeeded();
                // The tab stays selected, so the view flags are pushed to the new control here.
                MakeSelectedTabCurrent();

                // Tile layout and connector routes are recomputed for the restored blocks.
                CurrentProgramControl.Canvas.UpdateTiles();

                CurrentProgramControl.Canvas.RerouteAllConnectors();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnToggleAppArrayRegisterNotation( object sender, ExecutedRoutedEventArgs e )
        {
            // Flips the settings-backed static flag, then redraws every block in the new notation.
            IsAppArrayRegisterNotationEnabled = !IsAppArrayRegisterNotationEnabled;
            Window.CurrentProgramControl.Canvas.UpdateAllFunctionBlockAppearances();
        }

        /// <summary>
        /// Asks the user for the device application to debug, then starts debugging and monitoring it
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDebugStart( object sender, ExecutedRoutedEventArgs e )
        {
            // Cleared first, so a cancelled dialog leaves no application selected.
            DebugApp = null;
            if ( Window.CurrentProgram == null )
            {
                NewFile();
            }

            // The device dialog is opened with false and here only picks the application to debug.
            LoadFileFromDeviceWindow dlgSelectApplication = new LoadFileFromDeviceWindow( false );
            dlgSelectApplication.ShowDialog();

            // No selection means debugging does not start.
            if ( dlgSelectApplication.SelectedApplication != null )
            {
                DebugApp = dlgSelectApplication.SelectedApplication;
                // Debugging mode is entered on the UI thread before the worker starts polling.
                StartDebugging();
                OnStartMonitoring( sender, e );
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDebugStop( object sender, ExecutedRoutedEventArgs e )
        {
            // Signals the worker, then leaves debugging mode without waiting for the worker to
            // finish.
            OnStopMonitoring( sender, e );
            StopDebugging();
            DebugApp = null;
        }

        /// <summary>
        /// Holds the debug polling
        /// </summary>
        private void OnDebugPause()
        {
            // Taking the poll lock first means a poll in progress completes before the hold is
            // signalled. If no worker is waiting, the AutoResetEvent stays set until a later wait
            // consumes it.
            lock ( CurrentProgramControl.Program.objDebugListLock )
            {
                m_evtHoldMonitor.Set();
            }
        }

        /// <summary>
        /// Resumes the debug polling
        /// </summary>
        private void OnDebugResume()
        {
            // Lets the worker poll again from its next timeout; only a signal is needed, so no
            // lock is taken.
            m_evtResumeMonitor.Set();
        }

        /// <summary>
        /// Adds the pins of the selected function blocks to the watch list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDebugAddWatch( object sender, ExecutedRoutedEventArgs e )
        {
            // The debug panel is opened so the added watches are visible.
            ShowDebugWindow();

            // Only blocks selected on the current canvas are considered.
            List<FunctionBlock> lstSelected = CurrentProgramControl.Canvas.ComplexFunctionBlock.GetSelectedFunctionBlocks();
            // Keyed by fully qualified pin name, this set keeps a pin that is already watched, or
            // that two selected blocks both report, from being added twice.
            Dictionary<string, string> dictWatched = new Dictionary<string, string>();

            // Collect the pins already being watched
            lock ( CurrentProgramControl.Program.objDebugListLock )
            {
                foreach ( Pin pin in CurrentProgramControl.Program.WatchPinList )
                {
                    dictWatched.Add( pin.FullyQualifiedName, pin.FullyQualifiedName );
                }
            }

            bool bWatchAdded = false;
            foreach ( FunctionBlock fb in lstSelected )
            {
                // Connectors, text boxes, external locations, complex reference inputs and
                // outputs, and variables add no watches.
                if ( !( fb is Connector ) && !( fb is TextBoxBlock ) && !( fb is ExternalLocationFunctionBlock ) &&
                     !( fb is ComplexReferenceInput ) && !( fb is ComplexReferenceOutput ) && !( fb is VariableFunctionBlock ) )
                {
                    List<Pin> lstPins = fb.GetWatchPinList( true );
                    foreach ( Pin pin in lstPins )
                    {
                        // Reference pins of complex blocks are not watched
                        if ( !( fb is ComplexFunctionBlock ) ||
                             ( pin.PinType != PinType.ReferenceSupplier && pin.PinType != PinType.ReferenceConsumer ) )
                        {
                            if ( !dictWatched.ContainsKey( pin.FullyQualifiedName ) )
                            {
                                dictWatched.Add( pin.FullyQualifiedName, pin.FullyQualifiedName );
                                lock ( CurrentProgramControl.Program.objDebugListLock )
                                {
                                    CurrentProgramControl.Program.WatchPinList.Add( pin );
                                    bWatchAdded = true;
                                }
                            }
                        }
                    }
                }
            }

            UpdateWatchWindow();
            // The worker rebuilds its polled values only when something was added.
            if ( bWatchAdded )
            {
                m_bRebuildDebugLists = true;
            }
            dictWatched.Clear();
        }

        /// <summary>
        /// Lets the user lock the pins of the single selected function block
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDebugLockPins( object sender, ExecutedRoutedEventArgs e )
        {
            // Locks pins on exactly one selected block. Connectors and text boxes are ignored when
            // counting, so one block plus connectors still works, while two other blocks clear the
            // choice and lead to the message below.
            FunctionBlock fbToLock = null;
            if ( CurrentProgram != null )
            {
                // Exactly one block (connectors and text boxes aside) must be selected
                List<FunctionBlock> lstSelected = CurrentProgramControl.Canvas.ComplexFunctionBlock.GetSelectedFunctionBlocks();
                foreach ( FunctionBlock fb in lstSelected )
                {
                    if ( !( fb is Connector ) && !( fb is TextBoxBlock ) )
                    {
                        if ( fbToLock == null )
                            fbToLock = fb;
                        else
                        {
                            fbToLock = null;
                            break;
                        }
                    }
                }

                if ( fbToLock != null )
                {
                    // External locations and complex reference inputs and outputs are refused with
                    // a message.
                    if ( fbToLock is Connector || fbToLock is TextBoxBlock || fbToLock is ExternalLocationFunctionBlock ||
                         fbToLock is ComplexReferenceInput || fbToLock is ComplexReferenceOutput )
                    {
                        MessageBox.Show( "The selected block cannot be locked.", "EZ Block Builder", MessageBoxButton.OK, MessageBoxImage.Exclamation );
                    }
                    else
                    {
                        // The whole dialog runs inside the debug list lock, so the worker cannot
                        // poll while the user edits; the lock object is also handed to the dialog.
                        lock ( CurrentProgramControl.Program.objDebugListLock )
                        {
                            // Blocks that had locked pins before the dialog are gathered first, so
                            // a block whose last locked pin gets unlocked is still passed to
                            // UpdateLockedPinValues below.
                            List<FunctionBlock> fbList = new List<FunctionBlock>();
                            foreach ( Pin pin in CurrentProgramControl.Program.LockedPinList )
                            {
                                if ( !fbList.Contains( pin.FunctionBlock ) )
                                {
                                    fbList.Add( pin.FunctionBlock );
                                }
                            }

                            LockPinsWindow dlgLockPins = new LockPinsWindow( fbToLock, CurrentProgramControl.Program.objDebugListLock );
                            Nullable<bool> dlgResult = dlgLockPins.ShowDialog();
                            if ( dlgResult == true )
                            {
                                // Each pin from the dialog is added when newly locked and removed
                                // when no longer locked; pins already in the right state are left
                                // alone.
                                foreach ( Pin pin in dlgLockPins.LockedPins )
                                {
                                    bool bExists = CurrentProgramControl.Program.LockedPinList.Contains( pin );
                                    if ( !bExists && pin.IsLocked )
                                    {
                                        CurrentProgramControl.Program.LockedPinList.Add( pin );
                                    }
                                    else if ( bExists && !pin.IsLocked )
                                    {
                                        CurrentProgramControl.Program.LockedPinList.Remove( pin );
                                    }
                                }
                                // Blocks that gained locked pins in the dialog are added to the
                                // list, each at most once.
                                foreach ( Pin pin in CurrentProgramControl.Program.LockedPinList )
                                {
                                    if ( !fbList.Contains( pin.FunctionBlock ) )
                                    {
                                        fbList.Add( pin.FunctionBlock );
                                    }
                                }
                            }
                            // Runs even when the dialog was cancelled, then with the unchanged
                            // block list.
                            Communications.UpdateLockedPinValues( CurrentProgramControl, fbList );
                            UpdateWatchWindow();
                            m_bRebuildDebugLists = true;
                        }
                    }
                }
                else
                {
                    MessageBox.Show( "Can only lock pins on a singly selected function block containing pins", "EZ Block Builder", MessageBoxButton.OK, MessageBoxImage.Exclamation );
                }
            }
        }

        /// <summary>
        /// Executes the single selected function block
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDebugExecuteBlock( object sender, ExecutedRoutedEventArgs e )
        {
            // Uses the same single-block rule as OnDebugLockPins, but without the type check that
            // follows there.
            FunctionBlock fbToExecute = null;
            if ( CurrentProgram != null )
            {
                // Exactly one block (connectors and text boxes aside) must be selected
                List<FunctionBlock> lstSelected = CurrentProgramControl.Canvas.ComplexFunctionBlock.GetSelectedFunctionBlocks();
                foreach ( FunctionBlock fb in lstSelected )
                {
                    if ( !( fb is Connector ) && !( fb is TextBoxBlock ) )
                    {
                        if ( fbToExecute == null )
                            fbToExecute = fb;
                        else
                        {
                            fbToExecute = null;
                            break;
                        }
                    }
                }

                if ( fbToExecute != null )
                {
                    // The block runs under the debug list lock so no poll overlaps it, and the
                    // watch panel is refreshed afterwards.
                    lock ( CurrentProgramControl.Program.objDebugListLock )
                    {
                        fbToExecute.ExecuteBlock();
                        UpdateWatchWindow();
                    }
                }
                else
                {
                    MessageBox.Show( "Can only execute a singly selected function block containing pins", "EZ Block Builder", MessageBoxButton.OK, MessageBoxImage.Exclamation );
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnConfigInternalVariables( object sender, ExecutedRoutedEventArgs e )
        {
            // Creates an untitled program first when none is open, so the dialog works with a
            // current program.
            if ( CurrentProgram == null )
            {
                NewFile();
            }

            if ( CurrentProgram != null )
            {
                // Errors from the dialog are only logged.
                try
                {
                    InternalVariablesCollectionDialog dlgInternalVariables = new InternalVariablesCollectionDialog();
                    dlgInternalVariables.ShowDialog();
                }
                catch ( Exception ex )
                {
                    Console.WriteLine( "Exception in internal variables dialog: {0}", ex.ToString() );
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCommunicationsSetup( object sender, ExecutedRoutedEventArgs e )
        {
            // Same guard as the other setup commands before the device library's properties form
            // opens.
            if ( CurrentProgram == null )
            {
                NewFile();
            }

            if ( CurrentProgram != null )
            {
                X_Series_Comm.XSeriesComm.LaunchPropertiesForm();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnValidateProgram( object sender, ExecutedRoutedEventArgs e )
        {
            if ( CurrentProgram == null )
            {
                NewFile();
            }

            if ( CurrentProgram != null )
            {
                // An empty list means all required references are assigned; otherwise the items
                // are shown in the validation window, opened here with false, unlike the save to
                // device path.
                List<ValidationItem> validationItems = CurrentProgram.ValidateProgram();
                if ( validationItems.Count == 0 )
                {
                    MessageBox.Show( "Program validation complete.  All required references are assigned.", "EZ Block Builder",
                        MessageBoxButton.OK, MessageBoxImage.Information );
                }
                else
                {
                    ProgramValidationWindow dlgProgValidation = new ProgramValidationWindow( CurrentProgram, validationItems, false );
                    dlgProgValidation.ShowDialog();
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnOptionsSetup( object sender, ExecutedRoutedEventArgs e )
        {
            if ( CurrentProgram == null )
            {
                NewFile();
            }

            OptionsManager dlgOptions = new OptionsManager( CurrentProgram );
            Nullable<bool> dlgResult = dlgOptions.ShowDialog();
            // Only a confirmed dialog redraws the canvas and refreshes the property editor.
            if ( dlgResult == true )
            {
                CurrentProgramControl.Redraw();
                propControl.ReTarget();
            }
        }

        /// <summary>
        /// Opens the user guide that is installed beside the application
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnHelpUserGuide( object sender, ExecutedRoutedEventArgs e )
        {
            Process procUserGuide = new Process();
            Process procCurrent = Process.GetCurrentProcess();
            String strExeFile = procCurrent.MainModule.FileName;
            // Takes the executable's folder by cutting at the last backslash:
            // "C:\Tools\Designer.exe" gives "C:\Tools", so the guide is looked for as
            // "C:\Tools\UserGuide.chm".
            int iLastSeparator = strExeFile.LastIndexOf( '\\' );
            String strUserGuidePath = strExeFile.Substring( 0, iLastSeparator );
            strUserGuidePath += "\\UserGuide.chm";
            procUserGuide.StartInfo.FileName = strUserGuidePath;
            // Any exception from starting the process is reported as the guide not being found.
            try
            {
                procUserGuide.Start();
            }
            catch ( Exception )
            {
                MessageBox.Show( "The User Guide could not be found.", "EZ Block Builder", MessageBoxButton.OK, MessageBoxImage.Error );
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnHelpAbout( object sender, ExecutedRoutedEventArgs e )
        {
            AboutDialog dlgAbout = new AboutDialog();
            dlgAbout.ShowDialog();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="fb"></param>
        public void OnFunctionBlockSelected( FunctionBlock fb )
        {
            // Passing null clears the property editor; Undo, OnViewUp and
            // tabControl_SelectionChanged do this before the blocks it could be editing go away.
            propControl.Target = fb;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="objUpdated"></param>
        protected void OnPropertyUpdated( Object objUpdated )
        {
            // Only function blocks are redrawn; a renamed complex block also updates its node in
            // the program tree.
            if ( objUpdated is FunctionBlock && CurrentProgramControl != null )
            {
                CurrentProgramControl.Canvas.UpdateFunctionBlockAppearance( objUpdated as FunctionBlock );
                if ( objUpdated is ComplexFunctionBlock )
                {
                    programTreeView.UpdateName( objUpdated as ComplexFunctionBlock );
                }
            }
        }

        /// <summary>
        /// Runs after the property editor changed an input pin's assignment: it removes the
        /// connector that ends at the pin and, if the pin has an assignment, draws a new connector
        /// from the assigned pin to it.
        /// </summary>
        protected void propControl_InputPinUpdated( object objTarget )
        {
            if ( objTarget != null && objTarget is Pin )
            {
                Pin pin = objTarget as Pin;

                if ( pin.IsInputPin() && CurrentProgramControl != null )
                {
                    // Remove the current connector that is attached to the input pin
                    Connector connector = null;
                    // Scans every block without stopping early, so if several connectors end at
                    // the pin the last one found is removed.
                    foreach ( FunctionBlock fb in this.CurrentProgramControl.Canvas.ComplexFunctionBlock.FunctionBlocks )
                    {
                        if ( fb is Connector && pin == ( fb as Connector ).Endpoint2 )
                        {
                            connector = fb as Connector;
                        }
                    }
                    // The assignment is kept across the connector deletion, as for output pins.
                    Pin assignment = pin.Assignment;
                    // The value read above is written back after the deletion, whatever the
                    // deletion did to it.
                    if ( connector != null )
                    {
                        Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.DeleteFunctionBlock( MainWindow.Window.CurrentProgram, connector );
                    }
                    pin.Assignment = assignment;
                    FunctionBlock fb2 = pin.FunctionBlock;

                    // Add a connector from the Assignment block back to the pin.
                    // This will also select the assigned block.
                    if ( fb2 != null )
                    {
                        // With no assignment the pin is simply left without a connector.
                        if ( pin.Assignment != null )
                        {
                            // Add the initial connector between the first pin of the connector to the assignment block
                            Connector newConnector = new Connector();
                            newConnector.Endpoint1 = pin.Assignment;
                            newConnector.Endpoint2 = pin;

                            // Add the connector to the page
                            Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.AddFunctionBlock( Window.CurrentProgram, newConnector, NamingStrategy.AlwaysGenerateUniqueName );
                            // Adding gives the connector a unique name; it is routed on the canvas
                            // plane, then every connector is rerouted around it.
                            newConnector.Route( Window.CurrentProgramControl.Canvas.Plane, false );

                            Window.CurrentProgramControl.Canvas.RerouteAllConnectors();

                            // Set its position.
                            FunctionBlockVisual fbv = Window.CurrentProgramControl.Canvas.GetFunctionBlockVisual( newConnector );
                            // The visual is placed at the connector's X and Y as set by routing.
                            fbv.Transform = new TranslateTransform( newConnector.X, newConnector.Y );
                        }
                    }
                    // Retargeting shows the new assignment in the property editor, and all blocks
                    // are redrawn.
                    propControl.ReTarget();
                    Window.CurrentProgramControl.Canvas.UpdateAllFunctionBlockAppearances();
                }
            }
        }

        /// <summary>
        /// Mirror of propControl_InputPinUpdated for periodic output pins: the old connector is the
        /// first one starting at the pin, and the new one runs from the pin to its assignment.
        /// </summary>
        protected void propControl_OutputPinUpdated( object objTarget )
        {
            if ( objTarget != null && objTarget is Pin )
            {
                Pin pin = objTarget as Pin;
                // Other kinds of output pin are ignored here.
                if ( pin.IsPeriodicOutputPin() && CurrentProgramControl != null )
                {
                    // Find and remove the current connector that is attached to the output pin
                    Connector connector = null;
                    if ( Window.CurrentProgramControl.Canvas.ComplexFunctionBlock != null )
                    {
                        foreach ( FunctionBlock fb in Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.FunctionBlocks )
                        {
                            if ( fb is Connector )
                            {
                                Connector c1 = fb as Connector;
                                if ( pin == c1.Endpoint1 )
                                {
                                    connector = c1;
                                    break;
                                }
                            }
                        }
                    }

                    Pin assignment = pin.Assignment;
                    if ( connector != null )
                    {
                        Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.DeleteFunctionBlock( Window.CurrentProgram, connector );
                    }
                    pin.Assignment = assignment;

                    // Add a connector from the pin to the Assignment block.
                    // This will also select the assigned block.
                    if ( pin.FunctionBlock != null && pin.Assignment != null )
                    {
                        // Add the initial connector between the first pin of the connector to the assignment block
                        Connector newConnector = new Connector();
                        if ( pin.FunctionBlock is ComplexFunctionBlock )
                        {
                            newConnector.Endpoint1 = pin;
                        }
                        else
                        {
                            newConnector.Endpoint1 = pin;
                        }
                        newConnector.Endpoint2 = pin.Assignment;

                        // Add the connector to the page
                        Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.AddFunctionBlock( Window.CurrentProgram, newConnector, NamingStrategy.AlwaysGenerateUniqueName );
                        newConnector.Route( Window.CurrentProgramControl.Canvas.Plane, false );

                        Window.CurrentProgramControl.Canvas.RerouteAllConnectors();

                        // Set its position.
                        FunctionBlockVisual fbv = Window.CurrentProgramControl.Canvas.GetFunctionBlockVisual( newConnector );
                        // The visual is placed at the connector's position after routing.
                        fbv.Transform = new TranslateTransform( newConnector.X, newConnector.Y );
                    }
                    propControl.ReTarget();

                    Window.CurrentProgramControl.Canvas.UpdateAllFunctionBlockAppearances();
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public void DeleteTabIfNeeded()
        {
            // Removes the selected tab and selects the tab before it; removing the first tab
            // leaves the choice of the next selection to the TabControl.
            if ( CurrentProgram != null && tabControl.SelectedIndex >= 0 && tabControl.SelectedItem != null )
            {
                try
                {
                    // Example: with tabs 0 to 3 and tab 2 selected, index becomes 1 and tab 1 is
                    // selected after the removal.
                    int index = tabControl.SelectedIndex - 1;
                    tabControl.Items.Remove( tabControl.SelectedItem );

                    if ( index >= 0 )
                    {
                        tabControl.SelectedIndex = index;
                    }

                    // Change the tab controll background if there are no more programs
                    if ( !( tabControl.Items.Count > 0 ) )
                    {
                        // Slate grey marks the empty tab area; CreateNewProgramControlTab restores
                        // the tiled brush when a tab is added.
                        tabControl.Background = Brushes.SlateGray;
                    }
                }
                catch ( Exception ex )
                {
                    Console.WriteLine( "Unable to remove program exception: {0}", ex.ToString() );
                }
            }
        }

        /// <summary>
        /// This is used when we have a new program and we don't want it to replace an existing program control that has possbile been zoomed or navigated away from page top
        /// </summary>
        /// <param name="progControl"></param>
        public void CreateNewProgramControlTab( ProgramControl progControl )
        {
            ProgramTabItem ti = new ProgramTabItem();

            TextBlock header = new TextBlock();
            header.Text = progControl.Program.ProgramName;
            // The tooltip shows the full file path, or the program name for a program that has no
            // path yet.
            header.ToolTip = String.IsNullOrEmpty( progControl.Program.ProgramFileFullPath ) ? progControl.Program.ProgramName : progControl.Program.ProgramFileFullPath;
            ti.Header = header;
            ti.Content = progControl;
            tabControl.Items.Add( ti );

            if ( tabControl.Items.Count > 0 )
            {
                tabControl.Background = s_brushTabBackground;
            }
            // Selecting the new tab raises the selection change that makes its control and program
            // current.
            tabControl.SelectedItem = ti;
        }

        /// <summary>
        /// Finds the open program whose top complex block is cfb by scanning the tabs; returns null
        /// for a null cfb, when no tab matches, or when the scan throws.
        /// </summary>
        public Program GetProgramForCFB( ComplexFunctionBlock cfb )
        {
            Program program = null;
            if ( cfb != null )
            {
                lock ( tabControl.Items )
                {
                    try
                    {
                        // The foreach casts each item to ProgramTabItem; an item of another type
                        // throws, which the catch logs.
                        foreach ( ProgramTabItem ti in tabControl.Items )
                        {
                            if ( ti.Content != null && ti.Content is ProgramControl )
                            {
                                ProgramControl pc = ti.Content as ProgramControl;
                                if ( pc.Program != null && pc.Program.ComplexFunctionBlock == cfb )
                                {
                                    program = pc.Program;
                                    break;
                                }
                            }
                        }
                    }
                    catch ( Exception ex )
                    {
                        Console.WriteLine( "Exception during call to GetProgramForCFB: {0}", ex.ToString() );
                    }
                }
            }
            return program;
        }

        /// <summary>
        /// Puts CurrentProgramControl into the selected tab when that tab holds a program with a
        /// file path; in every other case a new tab is created for it.
        /// </summary>
        public void SetProgramInTabIfNeeded()
        {
            if ( CurrentProgram != null )
            {
                foreach ( ProgramTabItem ti in tabControl.Items )
                {
                    if ( ti.Content is ProgramControl )
                    {
                        ProgramControl pc = ti.Content as ProgramControl;
                        if ( pc.Program != null && pc.Program.ProgramFileFullPath != null )
                        {
                            // Undo acts on the selected tab, whose control is replaced here.
                            if ( ti == tabControl.SelectedItem )
                            {
                                ti.Content = CurrentProgramControl;
                                ( ti.Content as ProgramControl ).Program = CurrentProgram;
                                tabControl.SelectedItem = ti;

                                return;
                            }
                        }
                    }
                }
            }
            CreateNewProgramControlTab( CurrentProgramControl );
        }

        /// <summary>
        /// Keeps one tab per file: a tab whose program has the same full path as CurrentProgram is
        /// selected instead of a new one being added. Does nothing when no program is current.
        /// </summary>
        public void AddTabIfNeeded()
        {
            if ( CurrentProgram != null )
            {
                foreach ( ProgramTabItem ti in tabControl.Items )
                {
                    if ( ti.Content is ProgramControl )
                    {
                        ProgramControl pc = ti.Content as ProgramControl;
                        if ( pc.Program != null && pc.Program.ProgramFileFullPath != null )
                        {
                            // Paths are compared as exact strings.
                            if ( pc.Program.ProgramFileFullPath == CurrentProgram.ProgramFileFullPath )
                            {
                                // switch to that tab
                                tabControl.SelectedItem = ti;
                                return;
                            }
                        }
                    }
                }
                // No tab matched, so the current control gets its own tab.
                CreateNewProgramControlTab( CurrentProgramControl );
            }
        }

        /// <summary>
        /// Handles the close event raised by a tab's own close button, which can be any tab, not
        /// only the selected one. A program under debug asks first, a cancelled save prompt keeps
        /// the tab, and the tab is then removed from its parent.
        /// </summary>
        private void CloseTab( object source, RoutedEventArgs args )
        {
            TabItem tabItem = args.Source as TabItem;

            if ( tabItem != null )
            {
                if ( tabItem.Content is ProgramControl )
                {
                    ProgramControl pc = tabItem.Content as ProgramControl;
                    // Only the debugged program asks about stopping; closing any other tab leaves
                    // the session running.
                    if ( pc != null && pc.Program != null && ProgramBeingDebugged != null && pc.Program == ProgramBeingDebugged )
                    {
                        // If a program is being debugged, ask if user wants to stop and close the file
                        if ( !StopDebuggingIfUserApproves() )
                        {
                            // If the user cancels, keep the file open in the tab...
                            return;
                        }
                    }

                    // Cancelling the save prompt keeps the tab open.
                    if ( pc != null && pc.Program != null )
                    {
                        // False means the user cancelled the save prompt.
                        if ( !pc.Program.HandleDirtyBit() )
                        {
                            return;
                        }
                        UpdateTitleBar();
                        m_strLastFileLoaded = "";
                    }
                }
                TabControl tabControl = tabItem.Parent as TabControl;
                if ( tabControl != null )
                {
                    // The tab is removed directly; DeleteTabIfNeeded is not used because this tab
                    // need not be the selected one.
                    tabControl.Items.Remove( tabItem );

                    // Change the tab controll background if there are no more programs
                    if ( !( tabControl.Items.Count > 0 ) )
                    {
                        tabControl.Background = Brushes.SlateGray;
                    }
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public bool PropertySettingsAreValid()
        {
            // Validate the current function block settings that have been changed but not yet committed
            return propControl.ValidateSettings();
        }

        /// <summary>
        /// Returns the stored default save name, or an empty string when the setting is null or
        /// cannot be read.
        /// </summary>
        public String ReadDefaultSaveProgramName()
        {
            String strDefaultSaveProgramName = String.Empty;
            try
            {
                strDefaultSaveProgramName = FunctionBlockDesigner.Properties.Settings.Default.DefaultSaveProgramName;
                if ( strDefaultSaveProgramName == null )
                {
                    strDefaultSaveProgramName = String.Empty;
                }
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Unable to load default save program name from settings file: {0}", ex.ToString() );
            }
            return strDefaultSaveProgramName;
        }

        /// <summary>
        /// 
        /// </summary>
        private void ReadPreferences()
        {
            // Each setting is read in its own try block with a fallback, so one bad entry does not
            // block the rest; assigning through the properties also sets the toolbar and menu
            // checks.
            try
            {
                m_strLastFileLoaded = FunctionBlockDesigner.Properties.Settings.Default.LastFile;
                if ( m_strLastFileLoaded == null )
                    m_strLastFileLoaded = String.Empty;
            }
            catch ( Exception ex )
            {
                m_strLastFileLoaded = String.Empty;
                Console.WriteLine("Unable to load last file loaded name from settings file: {0}", ex.ToString());
            }
            
            try
            {
                if ( FunctionBlockDesigner.Properties.Settings.Default.RecentFiles != null )
                {
                    foreach ( String file in FunctionBlockDesigner.Properties.Settings.Default.RecentFiles )
                    {
                        // Empty entries are skipped; the stored order, most recent first, is kept.
                        if ( file.Length > 0 )
                        {
                            m_lstRecentFiles.Add( file );
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Unable to load recent file list from settings file: {0}", ex.ToString() );
            }

            try
            {
                IsTipEnabled = FunctionBlockDesigner.Properties.Settings.Default.TooltipsEnabled;
            }
            catch ( Exception ex )
            {
                IsTipEnabled = true;
                Console.WriteLine( "Unable to load tooltip option setting: {0}", ex.ToString() );
            }

            try
            {
                SnapToGrid = FunctionBlockDesigner.Properties.Settings.Default.SnapToGrid;
            }
            catch ( Exception ex )
            {
                SnapToGrid = true;
                Console.WriteLine( "Unable to load SnapToGrid option setting: {0}", ex.ToString() );
            }

            try
            {
                ShowPageBreaks = FunctionBlockDesigner.Properties.Settings.Default.ShowPageBreaks;
            }
            catch ( Exception ex )
            {
                ShowPageBreaks = false;
                Console.WriteLine( "Unable to load ShowPageBreaks option setting: {0}", ex.ToString() );
            }

            try
            {
                ShowBlockDetails = FunctionBlockDesigner.Properties.Settings.Default.ShowBlockDetails;
            }
            catch ( Exception ex )
            {
                ShowBlockDetails = true;
                Console.WriteLine( "Unable to load HideBlockDetails option setting: {0}", ex.ToString() );
            }

            try
            {
                ShowGrid = FunctionBlockDesigner.Properties.Settings.Default.ShowGrid;
            }
            catch ( Exception ex )
            {
                ShowGrid = true;
                Console.WriteLine( "Unable to load ShowGrid option setting: {0}", ex.ToString() );
            }

            try
            {
                ShowPins = FunctionBlockDesigner.Properties.Settings.Default.ShowPins;
            }
            catch ( Exception ex )
            {
                ShowPins = true;
                Console.WriteLine( "Unable to load ShowPins option setting: {0}", ex.ToString() );
            }

            try
            {
                // The fallback here is false, while the static IsAppArrayRegisterNotationEnabled
                // getter falls back to true on a failed read.
                AppArrayRegisterNotationEnabled = FunctionBlockDesigner.Properties.Settings.Default.AppArrayRegisterNotationEnabled;
            }
            catch ( Exception ex )
            {
                AppArrayRegisterNotationEnabled = false;
                Console.WriteLine( "Unable to load ShowAppArrayRegisterNotation option setting: {0}", ex.ToString() );
            }
        }

        /// <summary>
        /// Stores the name, with null turned into an empty string, then saves all settings at once,
        /// so any other setting changed in memory is written too.
        /// </summary>
        public void SaveDefaultProgramName( String strDefaultSaveProgramName )
        {
            if ( strDefaultSaveProgramName != null )
            {
                FunctionBlockDesigner.Properties.Settings.Default.DefaultSaveProgramName = strDefaultSaveProgramName;
            }
            else
            {
                FunctionBlockDesigner.Properties.Settings.Default.DefaultSaveProgramName = String.Empty;
            }

            try
            {
                FunctionBlockDesigner.Properties.Settings.Default.Save();
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Unable to save settings file: {0}", ex.ToString() );
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private void SavePreferences()
        {
            // Tooltip and notation flags are not copied here because their static setters write to
            // the settings directly; the Save below writes them with the rest.
            FunctionBlockDesigner.Properties.Settings.Default.LastFile = m_strLastFileLoaded;

            FunctionBlockDesigner.Properties.Settings.Default.ShowGrid = ShowGrid;
            FunctionBlockDesigner.Properties.Settings.Default.SnapToGrid = SnapToGrid;
            FunctionBlockDesigner.Properties.Settings.Default.ShowPageBreaks = ShowPageBreaks;
            FunctionBlockDesigner.Properties.Settings.Default.ShowPins = ShowPins;
            FunctionBlockDesigner.Properties.Settings.Default.ShowBlockDetails = ShowBlockDetails;

            // The stored collection is created when missing and otherwise emptied before
            // refilling.
            try
            {
                if ( FunctionBlockDesigner.Properties.Settings.Default.RecentFiles == null )
                {
                    FunctionBlockDesigner.Properties.Settings.Default.RecentFiles = new StringCollection();
                }
                else
                {
                    FunctionBlockDesigner.Properties.Settings.Default.RecentFiles.Clear();
                }

                // Copies at most c_iMaxRecentFiles entries, in list order.
                for ( int i = 0; i < c_iMaxRecentFiles; i++ )
                {
                    if ( i < m_lstRecentFiles.Count )
                    {
                        FunctionBlockDesigner.Properties.Settings.Default.RecentFiles.Add( m_lstRecentFiles[ i ] );
                    }
                }
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Unable to save recent files list to settings file: {0}", ex.ToString() );
            }

            try
            {
                // A failed save is only logged, so the preferences of this session are then lost.
                FunctionBlockDesigner.Properties.Settings.Default.Save();
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Unable to save settings file: {0}", ex.ToString() );
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="iAppID"></param>
        /// <param name="strAliasAppName"></param>
        /// <returns></returns>
        public static bool GetAliasAppIDName( Int32 iAppID, out String strAliasAppName )
        {
            // Initialize the output variables
            strAliasAppName = String.Empty;
            try
            {
                // SingleOrDefault throws when two app types share the value; the catch logs it and
                // the method returns false with an empty name.
                AppType appType = MainWindow.AppTypes.SingleOrDefault( s => s.Value == iAppID );
                if ( appType != null )
                {
                    strAliasAppName = appType.Name;
                    return true;
                }
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Unable to extract App ID name from App table: {0}", ex.ToString() );
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="strAliasAppName"></param>
        /// <param name="iAppID"></param>
        /// <returns></returns>
        public static bool GetAliasAppIDValue( String strAliasAppName, out Nullable<Int32> iAppID )
        {
            // Initialize the output variables
            iAppID = null;
            try
            {
                // Same lookup by exact, case-sensitive name; a missing name returns false with a
                // null ID.
                AppType appType = MainWindow.AppTypes.SingleOrDefault( s => s.Name == strAliasAppName );
                if ( appType != null )
                {
                    iAppID = appType.Value;
                    return true;
                }
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Unable to extract App ID value from App table: {0}", ex.ToString() );
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        public static bool IsTipEnabled
        {
            // Reads straight from settings with true as the fallback; the setter updates both
            // checked states and the setting.
            get
            {
                try
                {
                    return FunctionBlockDesigner.Properties.Settings.Default.TooltipsEnabled;
                }
                catch ( Exception ex )
                {
                    Console.WriteLine( "Unable to retrieve tooltips setting: {0}", ex.ToString() );
                    return true;
                }
            }
            set
            {
                try
                {
                    MainWindow.Window.btnToggleBlockTooltips.IsChecked = value;
                    MainWindow.Window.menuItemViewBlockTooltips.IsChecked = value;
                    FunctionBlockDesigner.Properties.Settings.Default.TooltipsEnabled = value;
                }
                catch ( Exception ex )
                {
                    Console.WriteLine( "Unable to set tooltip enabled value: {0}", ex.ToString() );
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="dOpacity"></param>
        public static void SetTipOpacity(Double dOpacity)
        {
            // Creates the shared tip window if needed, so opacity can be set before the tip is
            // first shown.
            if ( m_tip == null )
            {
                m_tip = new FBPropertySummaryWindow();
            }
            m_tip.Opacity = dOpacity;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="fbTarget"></param>
        public static void ShowTip( FunctionBlock fbTarget )
        {
            // Connectors do not respond to show tip.
            if ( IsTipEnabled && !( fbTarget is Connector ) )
            {
                // Keeps a single tip window, created on first use and moved and retargeted on
                // every call.
                try
                {
                    // Create the tooltip if it wasn't already created
                    if ( m_tip == null )
                    {
                        m_tip = new FBPropertySummaryWindow();
                    }

                    // Place the tip below/right of the mouse position
                    Point ptMouse = Mouse.GetPosition( MainWindow.Window );
                    // The mouse position is relative to the window, so adding the window's Left
                    // and Top places the tip on screen 25 units right of and 40 below the pointer.
                    m_tip.Left = MainWindow.Window.Left + ptMouse.X + 25;
                    m_tip.Top = MainWindow.Window.Top + ptMouse.Y + 40;
                    m_tip.Target = fbTarget;
                    m_tip.Topmost = true;

                    // Show it if it isn't already visible
                    if ( !m_tip.IsVisible )
                    {
                        m_tip.Show();
                        // Showing the tip window can take focus, so focus is handed back to the
                        // main window.
                        MainWindow.Window.Focus();
                    }
                }
                catch ( Exception ex )
                {
                    Console.WriteLine( "Unable to show tooltip window: {0}", ex.ToString() );
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public static void HideTip()
        {
            // Only care about hiding it if it is visible
            try
            {
                // Hides without closing, so the next ShowTip reuses the same window.
                if ( m_tip != null && m_tip.IsVisible )
                {
                    m_tip.Hide();
                }
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Unable to close tooltip window: {0}", ex.ToString() );
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public static void CloseTip()
        {
            try
            {
                if ( m_tip != null )
                {
                    m_tip.Close();
                    // Cleared so a later ShowTip or SetTipOpacity creates a new window.
                    m_tip = null;
                }
            }
            catch ( Exception ex )
            {
                Console.WriteLine( "Unable to close tooltip window: {0}", ex.ToString() );
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public static bool IsAppArrayRegisterNotationEnabled
        {
            get
            {
                try
                {
                    return FunctionBlockDesigner.Properties.Settings.Default.AppArrayRegisterNotationEnabled;
                }
                catch ( Exception ex )
                {
                    Console.WriteLine( "Unable to retrieve slot.array.register notation enabled setting: {0}", ex.ToString() );
                    // A failed read reports the notation as enabled.
                    return true;
                }
            }
            set
            {
                try
                {
                    MainWindow.Window.btnToggleAppArrayRegisterNotation.IsChecked = value;
                    MainWindow.Window.menuItemViewAppArrayRegisterNotation.IsChecked = value;
                    FunctionBlockDesigner.Properties.Settings.Default.AppArrayRegisterNotationEnabled = value;
                }
                catch ( Exception ex )
                {
                    Console.WriteLine( "Unable to set slot.array.register notation enabled value: {0}", ex.ToString() );
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private void StartDebugging()
        {
            // Binds the current program for debugging, swaps the toolbox for the debug panel,
            // enables the debug buttons, sends the stored locked pin values to the device and
            // polls once on the UI thread.
            m_programCurrentlyBeingDebugged = CurrentProgram;

            if ( CurrentProgram != null )
            {
                CurrentProgram.IsDebugging = true;

                ShowDebugWindow();
                HideToolBox();

                btnDebugStart.IsEnabled = false;
                btnDebugStop.IsEnabled = true;
                btnDebugAddWatch.IsEnabled = true;
                btnDebugLockPins.IsEnabled = true;
                btnDebugExecuteBlock.IsEnabled = true;

                UpdateTitleBar();

                // Each block that owns a locked pin is listed once.
                List<FunctionBlock> fbList = new List<FunctionBlock>();
                foreach ( Pin pin in MainWindow.Window.CurrentProgramControl.Program.LockedPinList )
                {
                    if ( !fbList.Contains( pin.FunctionBlock ) )
                    {
                        fbList.Add( pin.FunctionBlock );
                    }
                }
                Communications.UpdateLockedPinValues( MainWindow.Window.CurrentProgramControl, fbList );
                // A full rebuild is requested here regardless of m_bRebuildDebugLists.
                Communications.PollDebugValues( MainWindow.Window.CurrentProgramControl, true);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private void StopDebugging()
        {
            // Unbinds the debugged program and restores the editing layout and buttons; it does
            // not wait for the worker, which stops on its own once signalled.
            m_programCurrentlyBeingDebugged = null;

            if ( CurrentProgram != null )
            {
                CurrentProgram.IsDebugging = false;
            }

            HideDebugWindow();
            ShowToolBox();

            btnDebugStart.IsEnabled = true;
            btnDebugStop.IsEnabled = false;
            btnDebugAddWatch.IsEnabled = false;
            btnDebugLockPins.IsEnabled = false;
            btnDebugExecuteBlock.IsEnabled = false;

            UpdateTitleBar();
        }

        /// <summary>
        /// 
        /// </summary>
        private void HideDebugWindow()
        {
            // Acts only when the panel is visible; rows 1 and 2 of gridCenter hold the splitter
            // and the panel and are collapsed to zero so the canvas takes their space.
            if ( panelDebug.Visibility == Visibility.Visible )
            {
                panelDebug.Visibility = Visibility.Hidden;
                gridSplitterDebug.Visibility = Visibility.Hidden;
                gridCenter.RowDefinitions[ 1 ].Height = new GridLength( 0.0 );
                gridCenter.RowDefinitions[ 2 ].Height = new GridLength( 0.0 );

            }
        }

        /// <summary>
        /// 
        /// </summary>
        private void ShowDebugWindow()
        {
            // Show the debug window
            if ( panelDebug.Visibility == Visibility.Hidden )
            {
                // The panel reopens at its last height but not below c_dMinReshownDebugHeight: a
                // panel last dragged to 100 reopens at 160.
                if ( m_dLastDebugWindowHeight < c_dMinReshownDebugHeight )
                    m_dLastDebugWindowHeight = c_dMinReshownDebugHeight;

                // Row 1 is the 5-unit splitter row and row 2 the panel itself.
                gridCenter.RowDefinitions[ 1 ].Height = new GridLength( 5.0 );
                gridCenter.RowDefinitions[ 2 ].Height = new GridLength( m_dLastDebugWindowHeight );

                panelDebug.Visibility = Visibility.Visible;
                gridSplitterDebug.Visibility = Visibility.Visible;
            }


        }

        /// <summary>
        /// 
        /// </summary>
        private void HideToolBox()
        {
            gridSplitterToolBox.Visibility = Visibility.Hidden;
            toolBox.Visibility = Visibility.Hidden;
            // Columns 0 and 1 of the work area hold the toolbox and its splitter and are collapsed
            // to zero.
            gridWorkArea.ColumnDefinitions[ 0 ].Width = new GridLength( 0.0 );
            gridWorkArea.ColumnDefinitions[ 1 ].Width = new GridLength( 0.0 );
        }

        /// <summary>
        /// 
        /// </summary>
        private void ShowToolBox()
        {
            gridSplitterToolBox.Visibility = Visibility.Visible;
            toolBox.Visibility = Visibility.Visible;
            // Widths are reset to a fixed 100 and 5, so a toolbox width the user dragged is not
            // kept, unlike the debug panel height.
            gridWorkArea.ColumnDefinitions[ 0 ].Width = new GridLength( 100.0 );
            gridWorkArea.ColumnDefinitions[ 1 ].Width = new GridLength( 5.0 );
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void panelDebug_SizeChanged( object sender, SizeChangedEventArgs e )
        {
            // 0.0 is the size when it is hidden
            if ( panelDebug.ActualHeight > (double) 30)
            {
                // Heights of 30 or less are ignored, so collapsing the panel does not overwrite
                // the height it reopens at.
                m_dLastDebugWindowHeight = panelDebug.ActualHeight;
            }
        }

        /// <summary>
        /// Hands every double click in the window to the current canvas during the tunnelling
        /// phase, before child controls see it.
        /// </summary>
        protected override void OnPreviewMouseDoubleClick( System.Windows.Input.MouseButtonEventArgs e )
        {
            base.OnPreviewMouseDoubleClick( e );
            if ( CurrentProgramControl != null )
            {
                CurrentProgramControl.Canvas.OnDoubleClick( this, e );
            }
        }

        protected override void OnPreviewMouseDown( MouseButtonEventArgs e )
        {
            base.OnPreviewMouseDown( e );
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="e"></param>
        protected override void OnKeyDown( KeyEventArgs e )
        {
            base.OnKeyDown( e );

            // Keypad plus and minus zoom the current canvas; F1 to F3 toggle block display, tiles
            // and tile numbers.
            if ( e.Key == Key.Add )
            {
                CurrentProgramControl.ZoomIn();
            }
            else if ( e.Key == Key.Subtract )
            {
                CurrentProgramControl.ZoomOut();
            }
            else if ( e.Key == Key.F1 )
            {
                // ShowBlocks is static on FunctionBlock, so the toggle applies to all blocks
                // before the redraw.
                FunctionBlock.ShowBlocks = !FunctionBlock.ShowBlocks;
                CurrentProgramControl.Canvas.UpdateAllFunctionBlockAppearances();
            }
            else if ( e.Key == Key.F2 )
            {
                CurrentProgramControl.Canvas.DrawingPage.ShowTiles = !CurrentProgramControl.Canvas.DrawingPage.ShowTiles;
            }
            else if ( e.Key == Key.F3 )
            {
                CurrentProgramControl.Canvas.DrawingPage.ShowTileNumbers = !CurrentProgramControl.Canvas.DrawingPage.ShowTileNumbers;

            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="e"></param>
        protected override void OnKeyUp( KeyEventArgs e )
        {
            base.OnKeyUp( e );

            // Requires Control alone: Ctrl+Shift+Z does not undo.
            if ( e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control )
            {
                Undo();
            }
            else if ( e.Key == Key.M && Keyboard.Modifiers == ModifierKeys.Control )
            {
                CurrentProgramControl.ZoomPage();
            }
        }

        /// <summary>
        /// Applies a zoom picked from the list: the item text, such as "150%", is passed to the
        /// canvas, which parses it.
        /// </summary>
        private void CboZoom_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            String strZoom;
            ComboBoxItem cbi1 = (ComboBoxItem)( cboZoom.SelectedItem );
            if ( cbi1 != null )
            {
                strZoom = (string)( cbi1.Content );

                // Now update the page depending on the selected zoom combobox item
                if ( CurrentProgramControl != null )
                {
                    if ( CurrentProgramControl.Canvas != null )
                    {
                        CurrentProgramControl.Canvas.SetZoomFactorFromString( strZoom );
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Applies a typed zoom on Return or Tab.
        /// </summary>
        private void CboZoom_OnKeyDown( object sender, RoutedEventArgs e )
        {
            // Process the KeyDownEvent for the ZoomPercent TextBox
            KeyEventArgs ke = (KeyEventArgs)( e );
            if ( ( ke.Key == Key.Return && ke.Key == Key.Return ) || ke.Key == Key.Tab )
            {
                // Only do these actions if the page canvas is not null
                if ( CurrentProgramControl != null &&
                    // Only do these actions if the user entered value was parsable
                    CurrentProgramControl.Canvas.ValidateZoomPercentString( cboZoom.Text ) )
                {
                    CurrentProgramControl.Canvas.SetZoomFactorFromString( cboZoom.Text );
                }
                else
                {
                    // Text the canvas rejects keeps focus in the box, and marking the key handled
                    // stops Tab from moving on.
                    cboZoom.Focus();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// This causes the debug window to become hidden but the whole window (or tabs will not change size)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void gridSplitterDebug_MouseDoubleClick( object sender, MouseButtonEventArgs e )
        {
            // Collapses the same rows as HideDebugWindow; the height recorded earlier is kept for
            // the next ShowDebugWindow.
            gridCenter.RowDefinitions[ 1 ].Height = new GridLength( 0.0 );
            gridCenter.RowDefinitions[ 2 ].Height = new GridLength( 0.0 );
            panelDebug.Visibility = Visibility.Hidden;
            gridSplitterDebug.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Makes the selected tab's control and program current as a change of tab does, where the
        /// tab is selected again or its content replaced, which raises no selection change.
        /// </summary>
        public void MakeSelectedTabCurrent()
        {
            // Passes null event arguments, which tabControl_SelectionChanged does not read.
            tabControl_SelectionChanged( tabControl, null );
        }

        /// <summary>
        /// Makes the selected tab's control and program current, then shows the debug panel or the
        /// toolbox depending on whether that program is under debug. With no selection it clears
        /// the current program and the property editor.
        /// </summary>
        private void tabControl_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            bool b = false;

            if ( tabControl.SelectedItem != null )
            {
                b = true;
                // Expects every tab to be a ProgramTabItem holding a ProgramControl.
                CurrentProgramControl = ( tabControl.SelectedItem as ProgramTabItem ).Content as ProgramControl;
                CurrentProgram = CurrentProgramControl.Program;

                if ( CurrentProgram != null && CurrentProgram == ProgramBeingDebugged )
                {
                    ShowDebugWindow();
                    HideToolBox();
                }
                else
                {
                    HideDebugWindow();
                    ShowToolBox();
                }

                // Selects again the blocks already marked as selected in the shown complex block.
                ComplexFunctionBlock cfb = CurrentProgramControl.Canvas.ComplexFunctionBlock;
                if ( cfb != null )
                {
                    List<FunctionBlock> fsbList = cfb.GetSelectedFunctionBlocks();
                    cfb.SelectBlocks( fsbList );
                }

                // Grid, snap, pins and page breaks come from the window's flags, so every tab
                // follows the same view settings; block details are not pushed here.
                CurrentProgramControl.ShowGrid( m_bShowGrid );
                CurrentProgramControl.SnapToGrid( m_bSnapToGrid );
                CurrentProgramControl.ShowPins( m_bShowPins );
                CurrentProgramControl.ShowPageBreaks( m_bShowPageBreaks );
            }

            if ( !b )
            {
                CurrentProgram = null;
                OnFunctionBlockSelected( null );
                HideDebugWindow();
            }

            UpdateTitleBar();
        }

        private void menu1_ContextMenuOpening( object sender, ContextMenuEventArgs e )
        {

        }

        /// <summary>
        /// This method controls whether the Debug pull-down menu items are active or inactive.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DebugMenuItem_SubmenuOpened( object sender, RoutedEventArgs e )
        {
            MenuItem mi = (MenuItem)sender;

            // You must iterate through all the menu items
            foreach ( Control control in mi.Items )
            {
                if ( control is MenuItem )
                {
                    // Adjust the enabled property and tooltip of each item
                    MenuItem menuItem = (MenuItem)control;
                    Boolean bEnabled = false;
                    // Items are recognised by their markup names; a tooltip explains why an item
                    // is disabled and is removed when it is enabled.
                    if ( menuItem.Name == "menuItemDebugStart" )
                    {
                        // Enabled only if a program is loaded and no program is debugging
                        if ( CurrentProgram != null )
                        {
                            if ( m_programCurrentlyBeingDebugged != null )
                            {
                                menuItem.ToolTip = "Already debugging (" + m_programCurrentlyBeingDebugged.ProgramName + ".xml)";
                            }
                            else
                            {
                                bEnabled = true;
                                menuItem.ToolTip = null;
                            }

                        }
                        else
                        {
                            menuItem.ToolTip = "No program loaded";
                        }
                    }
                    else if ( menuItem.Name == "menuItemDebugStop" )
                    {
                        // Enabled only if a program is debugging
                        if ( m_programCurrentlyBeingDebugged != null )
                        {
                            bEnabled = true;
                            menuItem.ToolTip = null;
                        }
                        else
                        {
                            menuItem.ToolTip = "Not currently debugging";
                        }
                    }
                    else if ( menuItem.Name == "menuItemDebugAddWatch" || 
                              menuItem.Name == "menuItemDebugLockPins" || 
                              menuItem.Name == "menuItemDebugExecuteBlock" )
                    {
                        // Enabled only if the current program is debugging
                        if ( m_programCurrentlyBeingDebugged != null )
                        {
                            // Watch, lock and execute work only on the tab that is being debugged.
                            if ( m_programCurrentlyBeingDebugged == CurrentProgram )
                            {
                                bEnabled = true;
                                menuItem.ToolTip = null;
                            }
                            else
                            {
                                menuItem.ToolTip = "Currently debugging another program (" + m_programCurrentlyBeingDebugged.ProgramName + ".xml)";
                            }
                        }
                        else
                        {
                            menuItem.ToolTip = "Not currently debugging";
                        }
                    }
                    
                    // Any menu item in this submenu not matched above ends up disabled.
                    menuItem.IsEnabled = bEnabled;
                }
            }
        }

        /// <summary>
        /// Detects a delete keystroke to remove a watch value from the watch list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void listViewWatch_KeyDown( object sender, KeyEventArgs e )
        {
            // Read before the removal so the selection can move to the row that takes the deleted
            // row's place.
            int iSelectedIndex = listViewWatch.SelectedIndex;

            if ( e.Key == Key.Delete )
            {
                lock ( CurrentProgramControl.Program.objDebugListLock )
                {
                    if ( iSelectedIndex >= 0 )
                    {
                        // The row index is used directly on WatchPinList, since UpdateWatchWindow
                        // fills the view in list order.
                        CurrentProgramControl.Program.WatchPinList.RemoveAt( iSelectedIndex );

                        UpdateWatchWindow();
                        m_bRebuildDebugLists = true;

                        // Example with three rows: deleting row 1 reselects row 1, now the former
                        // row 2; deleting row 2 leaves two rows and the last, row 1, is selected.
                        if ( iSelectedIndex < CurrentProgramControl.Program.WatchPinList.Count )
                        {
                            listViewWatch.SelectedIndex = iSelectedIndex;
                        }
                        else if ( listViewWatch.Items.Count > 0 )
                        {
                            listViewWatch.SelectedIndex = listViewWatch.Items.Count - 1;
                        }
                    }
                }
            }
        }

        private void watchContextDeleteWatch_Click( object sender, RoutedEventArgs e )
        {
            // Null when nothing is selected; Contains then finds nothing and the lists stay as
            // they are.
            Pin pin = (Pin)listViewWatch.SelectedItem;
            lock ( CurrentProgramControl.Program.objDebugListLock )
            {
                if ( CurrentProgramControl.Program.WatchPinList.Contains( pin ) )
                {
                    CurrentProgramControl.Program.WatchPinList.Remove( pin );
                    UpdateWatchWindow();
                    m_bRebuildDebugLists = true;
                }
            }
        }

        /// <summary>
        /// Edits the locks of the block that owns the chosen locked pin, updating the list as
        /// OnDebugLockPins does but without its check of block types.
        /// </summary>
        private void lockedPinsContextEdit_Click( object sender, RoutedEventArgs e )
        {
            Pin pin = (Pin)listViewLockedPins.SelectedItem;
            if ( pin != null )
            {
                lock ( CurrentProgramControl.Program.objDebugListLock )
                {
                    List<FunctionBlock> fbList = new List<FunctionBlock>();
                    foreach ( Pin lockedPin in CurrentProgramControl.Program.LockedPinList )
                    {
                        if ( !fbList.Contains( lockedPin.FunctionBlock ) )
                        {
                            fbList.Add( lockedPin.FunctionBlock );
                        }
                    }

                    LockPinsWindow dlgLockPins = new LockPinsWindow( pin.FunctionBlock, CurrentProgramControl.Program.objDebugListLock );
                    Nullable<bool> dlgResult = dlgLockPins.ShowDialog();
                    if ( dlgResult != null && dlgResult.Value == true )
                    {
                        foreach ( Pin lockedPin in dlgLockPins.LockedPins )
                        {
                            bool bExists = CurrentProgramControl.Program.LockedPinList.Contains( lockedPin );
                            if ( !bExists && lockedPin.IsLocked )
                            {
                                CurrentProgramControl.Program.LockedPinList.Add( lockedPin );
                            }
                            else if ( bExists && !lockedPin.IsLocked )
                            {
                                CurrentProgramControl.Program.LockedPinList.Remove( lockedPin );
                            }
                        }
                        foreach ( Pin lockedPin in CurrentProgramControl.Program.LockedPinList )
                        {
                            if ( !fbList.Contains( lockedPin.FunctionBlock ) )
                            {
                                fbList.Add( lockedPin.FunctionBlock );
                            }
                        }
                    }
                    Communications.UpdateLockedPinValues( MainWindow.Window.CurrentProgramControl, fbList );
                    UpdateWatchWindow();

                    m_bRebuildDebugLists = true;
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void listViewLockedPins_MouseDoubleClick( object sender, MouseButtonEventArgs e )
        {
        }

        /// <summary>
        /// Path.GetTempFileName creates an empty file and returns its path; the path is recorded so
        /// DeleteTempFiles removes the file when the window closes.
        /// </summary>
        public String GetTempFileName()
        {
            String strRet = System.IO.Path.GetTempFileName();
            m_lstTempFiles.Add( strRet );
            return strRet;
        }

        /// <summary>
        /// As part of the window close "stuff" we delete any temp files we created part of normal operation.
        /// Note this does not happen is some instances of the windows closing, such a process kill or a crash..
        /// </summary>
        protected void DeleteTempFiles()
        {
            if ( m_lstTempFiles != null )
            {
                foreach ( String strFileName in m_lstTempFiles )
                {
                    try
                    {
                        // A file that cannot be deleted is logged and the remaining ones are still
                        // tried.
                        File.Delete( strFileName );
                    }
                    catch ( Exception ex )
                    {
                        Console.WriteLine( "Exception while deleteing temp file: {0}", ex.ToString() );
                    }
                }
            }
        }
    }
}
