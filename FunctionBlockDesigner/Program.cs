/*
 * Holds one designer program: its top-level complex function block, its internal variables, its
 * watched and locked pins, its alias-list and profile archives, its register assignment mode and
 * its file state. The program is read and written as XML through XmlArchive, both to disk
 * (SaveFile, SaveFileAs, ExportToFile, LoadFile) and to memory streams that the Modified setter
 * pushes onto the undo stack. After each load, ResolveFunctionBlockLocationsProg rebinds pin
 * assignments by device address, using the map built by GetDeviceAddressLookup. Address helpers
 * turn pins or text tags into XSeriesAddress values, and GetDeferencedPin walks through
 * complex-block boundary blocks to reach the real source pin. The alias and profile queries feed
 * UI lookups; any failure in them yields an empty list or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using X_Series_Comm;
using Microsoft.Win32;
using FunctionBlockDesigner;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Implements IXmlSerialize through SerializeAll and SerializeBody. The same SerializeBody code
    /// both writes and reads, chosen by the archive's IsStoring flag, so the order of keys written
    /// there must match the order they are read.
    /// </summary>
    public class Program : IXmlSerialize
    {
        #region Static Members

        /// <summary>
        /// A single dialog shared by every Program instance, set up once in the static constructor.
        /// SaveFileAs sets FileName on it before each use, so the last chosen folder carries over
        /// between programs.
        /// </summary>
        private static SaveFileDialog s_saveFileDialog = new SaveFileDialog();

        /// <summary>
        /// Each default path is the user's Personal folder joined with "EZ Block Builder" and one
        /// subfolder, using backslashes. For example, a Documents folder D gives D\EZ Block
        /// Builder\Configurations. These folders are not created here.
        /// </summary>
        private static string m_strDefaultConfigurationFilePath = string.Format("{0}\\{1}\\{2}", Environment.GetFolderPath(Environment.SpecialFolder.Personal), "EZ Block Builder", "Configurations");
        private static string m_strDefaultAliasListFilePath = string.Format("{0}\\{1}\\{2}", Environment.GetFolderPath(Environment.SpecialFolder.Personal), "EZ Block Builder", "AliasLists");
        private static string m_strDefaultProfileFilePath = string.Format("{0}\\{1}\\{2}", Environment.GetFolderPath(Environment.SpecialFolder.Personal), "EZ Block Builder", "Profiles");

        #endregion

        #region Protected Members

        /// <summary>
        /// True until the program has been saved or loaded once. HandleDirtyBit reads it through
        /// IsNew to choose between Save As and a plain save.
        /// </summary>
        protected bool m_bNew = true;
        protected bool m_bModified = false;
        /// <summary>
        /// Empty until a file is saved or loaded. SaveFile falls back to a temporary file name when
        /// the path is still empty.
        /// </summary>
        protected string m_strProgramFileFullPath = string.Empty;
        protected string m_strProgramName = string.Empty;
        /// <summary>
        /// The root block of the program. The constructor links it back to this program, but
        /// SerializeBody replaces it with a freshly read instance on load.
        /// </summary>
        protected ComplexFunctionBlock m_complexFunctionBlock = new ComplexFunctionBlock();
        /// <summary>
        /// -1 means no instance has been set. The Instance setter ignores negative values, so once
        /// a valid instance is set it can't be reset to -1.
        /// </summary>
        protected int m_iInstance = -1;
        #endregion

        #region Private Members

        private InternalVariableCollectionManager m_IVMgr = new InternalVariableCollectionManager();

        /// <summary>
        /// Watched pins are persisted by fully qualified name under "WatchedPins" and are looked up
        /// again by name on load.
        /// </summary>
        private List<Pin> m_lstDebugWatchPins = new List<Pin>();

        /// <summary>
        /// Locked pins are not written to the archive, and SerializeBody clears this list on every
        /// load.
        /// </summary>
        private List<Pin> m_lstLockedPins = new List<Pin>();

        private bool m_bAliasListEnabled = true;
        /// <summary>
        /// Stays null when the alias file is missing or holds no entries. IsAliasListLoaded and the
        /// AliasList getter both guard against that case.
        /// </summary>
        private AliasListArchive m_AliasListArchive = null;

        private bool m_bProfileEnabled = true;
        /// <summary>
        /// Stays null when the profile is missing or empty. While it is null, IsProfileLoaded is
        /// false and GetProfileValue reports 255 instances.
        /// </summary>
        private ProfileArchive m_ProfileArchive = null;

        /// <summary>
        /// Written as an int under "RegisterAssignmentStrategy". It is kept unchanged on load when
        /// that key is absent.
        /// </summary>
        private eOperationalModes m_eOperationalMode = eOperationalModes.Optimize;
        #endregion

        #region Public Members

        public List<DebugPollData> DebugLocs = new List<DebugPollData>();
        public object objDebugListLock = new object();
        private bool m_bIsDebugging = false;
        #endregion

        /// <summary>
        /// A stack of memory-stream snapshots of the whole serialized program. SaveUndoState pushes
        /// onto it and LoadUndoState pops from it.
        /// </summary>
        public UndoStack m_Undo = new UndoStack();

        #region Accessors

        public bool IsNew { get { return m_bNew; } }
        
        /// <summary>
        /// Setting this property has side effects, so code that must not trigger them (LoadFile)
        /// writes m_bModified directly. Every set refreshes the title bar and tab name through
        /// MainWindow.Window, which must therefore exist.
        /// </summary>
        public bool Modified
        {
            get { return m_bModified; }
            set
            {
                m_bModified = value;
                // repeat program name because this is the most accurate place to know dirty bit has changed
                MainWindow.Window.UpdateTitleBar();
                MainWindow.Window.UpdateTabName();

                // save state every time dirty bit is set
                if (value)
                {
                    // Each true assignment takes a snapshot of the program as it stands at that
                    // moment. Marking the program dirty twice pushes two snapshots, while clearing
                    // the flag on save pushes none.
                    SaveUndoState();
                }
            }
        }

        public static string DefaultConfigurationFilePath { get { return m_strDefaultConfigurationFilePath; } }
        public static string DefaultAliasListFilePath { get { return m_strDefaultAliasListFilePath; } }
        public static string DefaultProfileFilePath { get { return m_strDefaultProfileFilePath; } }

        public string ProgramFileFullPath
        {
            get { return m_strProgramFileFullPath; }
            set { m_strProgramFileFullPath = value; }
        }

        public string ProgramName
        {
            get { return m_strProgramName; }
            // Only this setter keeps the block name in step. SaveFileAs, LoadFile and the catch in
            // SaveFileAs write m_strProgramName directly and skip that step.
            set
            {
                m_strProgramName = value;

                // hack - keep complex function block and program names the same
                if(m_complexFunctionBlock != null)
                    m_complexFunctionBlock.Name = m_strProgramName;
            }
        }

        public ComplexFunctionBlock ComplexFunctionBlock
        {
            get { return m_complexFunctionBlock; }
            set { m_complexFunctionBlock = value; }
        }

        public int Instance
        {
            get { return m_iInstance; }
            set
            {
                // Negative values are dropped silently. A non-negative value is stored and then
                // pushed into every array-assigned pin address by AssignInstanceValue, which
                // truncates it to a byte.
                if (value >= 0)
                {
                    m_iInstance = value;
                    AssignInstanceValue(this.ComplexFunctionBlock, m_iInstance);
                }
            }
        }

        public bool InstanceSetByDevice { get; set; }

        public bool IsDebugging
        {
            get { return m_bIsDebugging; }
            set { m_bIsDebugging = value; }
        }

        public InternalVariableCollectionManager IVMgr { get { return m_IVMgr; } }

        public List<Pin> WatchPinList { get { return m_lstDebugWatchPins; } }
        public List<Pin> LockedPinList { get { return m_lstLockedPins; } }

        public Boolean AliasListEnabled
        {
            get{ return m_bAliasListEnabled; }
            set{ m_bAliasListEnabled = value; }
        }

        public AliasListArchive AliasListArchive
        {
            get { return m_AliasListArchive; }
            set { m_AliasListArchive = value; }
        }

        public Boolean ProfileEnabled
        {
            get { return m_bProfileEnabled; }
            set { m_bProfileEnabled = value; }
        }

        public ProfileArchive ProfileArchive
        {
            get { return m_ProfileArchive; }
            set { m_ProfileArchive = value; }
        }

        public eOperationalModes OperationalMode
        {
            get { return m_eOperationalMode; }
            set { m_eOperationalMode = value; }
        }

        /// <summary>
        /// The getter returns the archive's own list when one exists. Otherwise it returns a new
        /// empty list on each call, so anything added to that returned list is lost. The setter
        /// writes through m_AliasListArchive and swaps a null value for an empty list.
        /// </summary>
        public List<AliasListEntry> AliasList
        {
            get
            {
                if ((m_AliasListArchive != null) && (m_AliasListArchive.AliasList != null))
                    return m_AliasListArchive.AliasList;
                else
                    return new List<AliasListEntry>();
            }
            set
            {
                if(value != null)
                    m_AliasListArchive.AliasList = value;
                else
                    m_AliasListArchive.AliasList = new List<AliasListEntry>();
            }
        }

        #endregion

        #region Constructor/Destructor

        /// <summary>
        /// Configures the shared save dialog once per process. It filters for XML program files and
        /// starts in the default Configurations folder.
        /// </summary>
        static Program()
        {
            s_saveFileDialog.Filter = "Program files (*.xml)|*.xml| All files (*.*)|*.*";
            s_saveFileDialog.DefaultExt = "xml";
            s_saveFileDialog.Title = "Save File";
            s_saveFileDialog.InitialDirectory = DefaultConfigurationFilePath;
        }

        public Program()
        {
            // Gives the initial root block a link back to this program. A block read later by
            // SerializeBody gets its own link through the archive's ArchiveProg.
            m_complexFunctionBlock.AssignedProgram = this;

            // Starts the variable manager with only the unassigned placeholder variable, the same
            // reset SerializeBody performs before reading variables.
            InitVariableList();
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Collects every validation item from the root block's children and keeps only those
        /// flagged PinIsRequired. All other kinds of validation findings are dropped from the
        /// result.
        /// </summary>
        public List<ValidationItem> ValidateProgram()
        {
            List<ValidationItem> lstValidation = new List<ValidationItem>();

            if (this.ComplexFunctionBlock != null)
                lstValidation.AddRange(this.ComplexFunctionBlock.ValidateChildren());

            List<ValidationItem> lstUnconnectedPins = new List<ValidationItem>();
            foreach (ValidationItem validation in lstValidation)
            {
                if (validation.PinIsRequired)
                    lstUnconnectedPins.Add(validation);
            }

            return lstUnconnectedPins;
        }

        /// <summary>
        /// Returns every variable in the manager whose IsAssigned flag is set, in the manager's
        /// enumeration order.
        /// </summary>
        public List<InternalVariable> FindUploadableInternalVariables()
        {
            List<InternalVariable> lstVarsUploadable = new List<InternalVariable>();
            InternalVariableCollectionManager.EnumerateInternalVariablesDelegate del = delegate(InternalVariable iv)
            {
                if (iv.IsAssigned)
                    lstVarsUploadable.Add(iv);
            };
            m_IVMgr.EnumerateVariables(del);
            return lstVarsUploadable;
        }

        public List<InternalVariable> FindUsedInternalVariables()
        {
            List<InternalVariable> lstVarsUsed = new List<InternalVariable>();

            if(this.ComplexFunctionBlock != null)
                lstVarsUsed.AddRange(this.ComplexFunctionBlock.FindUsedInternalVariables());

            return lstVarsUsed;
        }

        /// <summary>
        /// Computes every manager variable minus those the root block reports as used. For example,
        /// if the manager holds the unassigned placeholder, A and B, and only A is used, the result
        /// is the placeholder and B.
        /// </summary>
        public List<InternalVariable> FindUnusedInternalVariables()
        {
            List<InternalVariable> lstVarsUnused = new List<InternalVariable>();
            
            // Collected once up front, so the block tree is walked a single time rather than once
            // for every variable.
            List<InternalVariable> lstVarsUsed = FindUsedInternalVariables();

            // The first pass copies every variable into the result, and the second pass below
            // takes the used ones back out.
            InternalVariableCollectionManager.EnumerateInternalVariablesDelegate delSele = delegate(InternalVariable iv)
            {
                lstVarsUnused.Add(iv);
            };
            m_IVMgr.EnumerateVariables(delSele);

            // For each manager variable, any used variable equal to it is removed from the result.
            // Remove takes out the first matching occurrence by Equals.
            InternalVariableCollectionManager.EnumerateInternalVariablesDelegate del = delegate(InternalVariable iv)
            {
                foreach(InternalVariable ivUsed in lstVarsUsed)
                {
                    if(iv.Equals(ivUsed))
                        lstVarsUnused.Remove(ivUsed);
                }
            };
            m_IVMgr.EnumerateVariables(del);

            return lstVarsUnused;
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Serializes the whole program into a new memory stream and rewinds it to the start before
        /// pushing, so LoadFileFromMemory can read it from the beginning later.
        /// </summary>
        public void SaveUndoState()
        {
            MemoryStream stream = new MemoryStream();

            SaveFileToMemory(stream);

            // SaveFileToMemory leaves the position at the end of what was written. Without this
            // rewind the later read would start at end of stream.
            stream.Seek(0, SeekOrigin.Begin);

            m_Undo.Push(stream);
        }

        /// <summary>
        /// Restores the most recent snapshot, keeping the current Instance as the archive instance.
        /// Pop's result is passed straight through, and LoadFileFromMemory does nothing when it
        /// receives null.
        /// </summary>
        public void LoadUndoState()
        {
            LoadFileFromMemory(m_Undo.Pop(), Instance);
        }

        /// <summary>
        /// Writes the program as XML into the caller's stream without touching file state or flags.
        /// Any exception is reported in a message box and not rethrown, so the caller can't tell
        /// that the write failed.
        /// </summary>
        public void SaveFileToMemory(MemoryStream stream)
        {
            try 
            {
                // The second argument is true on every write path in this class and false on every
                // read path. The namespace of the runtime type is passed to the archive on each
                // path.
                XmlArchive ar = new XmlArchive(stream, true, this.GetType().Namespace);

                this.SerializeAll(ar, string.Empty); 
            }
            catch (DirectoryNotFoundException Exc)
            {
                string strError = string.Format("Directory not found.\n\n{0}", Exc.Message);
                System.Windows.MessageBox.Show(strError, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            catch (UnauthorizedAccessException Exc)
            {
                System.Windows.MessageBox.Show(Exc.Message, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            catch (IOException Exc)
            {
                System.Windows.MessageBox.Show(Exc.Message, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            catch (Exception Exc)
            {
                System.Windows.MessageBox.Show(Exc.Message, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Reads a snapshot back into this program, then rebinds pin assignments and synchronizes
        /// pin addresses. Those two steps run even when the read threw and was reported, because
        /// they sit outside the try.
        /// </summary>
        public void LoadFileFromMemory(MemoryStream stream, int iInstance)
        {
            if (stream != null)
            {
                try
                {
                    XmlArchive ar = new XmlArchive(stream, false, this.GetType().Namespace);

                    // Passes the caller's instance to the archive before any reading happens, so
                    // the content read in can use it.
                    ar.CurrentInstance = iInstance;

                    this.SerializeAll(ar, string.Empty);

                    if (stream != null)
                        stream.Dispose();
                }
                catch (DirectoryNotFoundException Exc)
                {
                    string strError = string.Format("Directory not found.\n\n{0}", Exc.Message);
                    System.Windows.MessageBox.Show(strError, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
                catch (UnauthorizedAccessException Exc)
                {
                    System.Windows.MessageBox.Show(Exc.Message, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
                catch (IOException Exc)
                {
                    System.Windows.MessageBox.Show(Exc.Message, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
                catch (Exception Exc)
                {
                    System.Windows.MessageBox.Show(Exc.Message, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }

                // Relinking by address must follow the read, since the newly read block tree holds
                // only stored assignment text until this step maps it back to live pins.
                ResolveFunctionBlockLocationsProg(this, Constants.OperationsAppID);

                SynchronizePinAddresses();
            }
        }

        /// <summary>
        /// Returns false when the user cancels or abandons Save As, or when the save fails, so
        /// callers go ahead with closing or replacing the program otherwise.
        /// </summary>
        public bool HandleDirtyBit()
        {
            // Defaults to true, so an unmodified program, or a "No" answer, lets the caller go
            // ahead.
            bool bReturn = true;

            if (this.Modified == true)
            {
                System.Windows.MessageBoxResult result;
                result = System.Windows.MessageBox.Show("The current program has been modified.\n\nDo you wish to save your current program?", "EZ Block Builder", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Warning);

                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    // A program never saved has no real path, so it needs Save As. An already
                    // saved program is overwritten in place at its stored path.
                    if (this.IsNew == true)
                    {
                        if (!this.SaveFileAs())
                            bReturn = false;
                    }
                    else
                    {
                        this.SaveFile();
                    }

                    // SaveFile clears Modified only after a successful write, so a failed save
                    // leaves the flag set and makes this method return false.
                    if (this.Modified)
                        bReturn = false;
                }
                else if (result == System.Windows.MessageBoxResult.Cancel)
                {
                    bReturn = false;
                }
            }

            return bReturn;
        }

        /// <summary>
        /// Writes the program like SaveFile but does not change the stored path, the recent-file
        /// list, or the new and modified flags.
        /// </summary>
        public void ExportToFile(string strFilename, int? iInstance)
        {
            FileStream stream = null;

            try
            {
                // With no file name given, the export goes to a new temporary file from
                // Path.GetTempFileName.
                if (string.IsNullOrEmpty(strFilename))
                {
                    strFilename = Path.GetTempFileName();
                }

                // FileMode.Create truncates an existing file. FileShare.None keeps other handles
                // out while the archive writes.
                stream = new FileStream(strFilename, FileMode.Create, FileAccess.Write, FileShare.None);

                XmlArchive ar = new XmlArchive(stream, true, this.GetType().Namespace);

                SerializeAll(ar, string.Empty);

                MainWindow.Window.UpdateTitleBar();
                MainWindow.Window.UpdateTabName();
            }
            catch (DirectoryNotFoundException Exc)
            {
                string strError = string.Format("Directory not found.\n\n{0}", Exc.Message);
                System.Windows.MessageBox.Show(strError, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            catch (UnauthorizedAccessException Exc)
            {
                System.Windows.MessageBox.Show(Exc.Message, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            catch (IOException Exc)
            {
                System.Windows.MessageBox.Show(Exc.Message, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            catch (Exception Exc)
            {
                System.Windows.MessageBox.Show(Exc.Message, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                if (stream != null) 
                    stream.Dispose();
            }
        }

        /// <summary>
        /// Writes the program to its stored path, then marks it as saved and adds the path to the
        /// window's recent file list. When an exception is reported, the flags, the recent list and
        /// the title stay unchanged.
        /// </summary>
        public void SaveFile()
        {
            Stream stream = null;

            try
            {
                // The temporary name is kept in m_strProgramFileFullPath, so later saves keep
                // writing to that same temporary file.
                if (string.IsNullOrEmpty(m_strProgramFileFullPath))
                {
                    m_strProgramFileFullPath = Path.GetTempFileName();
                }

                // FileMode.Create replaces any existing content at the path.
                stream = new FileStream(m_strProgramFileFullPath, FileMode.Create, FileAccess.Write, FileShare.None);

                XmlArchive ar = new XmlArchive(stream, true, this.GetType().Namespace);

                this.SerializeAll(ar, string.Empty);

                // These run only after SerializeAll returns without throwing. Setting Modified
                // through the property refreshes the title and tab, but pushes no undo snapshot
                // because the value is false.
                m_bNew = false;
                this.Modified = false;

                MainWindow.Window.AddToRecentFileList(m_strProgramFileFullPath);
                MainWindow.Window.UpdateTitleBar();
                MainWindow.Window.UpdateTabName();
            }
            catch (DirectoryNotFoundException Exc)
            {
                string strError = string.Format("Directory not found.\n\n{0}", Exc.Message);
                System.Windows.MessageBox.Show(strError, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            catch (UnauthorizedAccessException Exc)
            {
                System.Windows.MessageBox.Show(Exc.Message, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            catch (IOException Exc)
            {
                System.Windows.MessageBox.Show(Exc.Message, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            catch (Exception Exc)
            {
                System.Windows.MessageBox.Show(Exc.Message, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                if (stream != null) 
                    stream.Dispose();
            }
        }

        /// <summary>
        /// Returns true whenever the user picks a non-empty file name, even if the following
        /// SaveFile reports an error. HandleDirtyBit therefore also checks Modified afterwards.
        /// </summary>
        public bool SaveFileAs()
        {
            bool bSaved = false;

            FileInfo fi = null;
            
            try
            {
                // The FileInfo constructor throws on names that are not valid paths. In that case
                // the name becomes "Untitled" so the dialog gets a usable default.
                fi = new FileInfo(m_strProgramName);
            }
            catch (Exception exc)
            {
                Console.WriteLine("Invalid filename found detected- changing name to default: {0}", exc.ToString());
                m_strProgramName = "Untitled";
            }

            s_saveFileDialog.FileName = m_strProgramName;

            // ShowDialog returns a nullable bool, and GetValueOrDefault treats a null result as
            // false, the same as a cancel.
            if (s_saveFileDialog.ShowDialog(System.Windows.Application.Current.MainWindow).GetValueOrDefault() && 
                s_saveFileDialog.FileName != "")
            {
                // The program name becomes the chosen file name without its extension. For
                // example, "Pump.xml" gives the name "Pump".
                m_strProgramFileFullPath = s_saveFileDialog.FileName;
                m_strProgramName = Path.GetFileNameWithoutExtension(s_saveFileDialog.FileName);

                SaveFile();

                bSaved = true;
            }

            return bSaved;
        }

        /// <summary>
        /// Loads a program file and then relinks its pins by address. The path and name are stored
        /// before opening, so they change even if the read then fails.
        /// </summary>
        public void LoadFile(string strFilename, int? iInstance)
        {
            // Writes the fields directly and bypasses the ProgramName setter. The block's name
            // then comes from what SerializeBody reads.
            m_strProgramFileFullPath = strFilename;
            m_strProgramName = Path.GetFileNameWithoutExtension(strFilename);

            FileStream stream = null;

            try
            {
                stream = new FileStream(m_strProgramFileFullPath, FileMode.Open, FileAccess.Read, FileShare.Read);

                XmlArchive ar = new XmlArchive(stream, false, this.GetType().Namespace);

                ar.CurrentInstance = iInstance;

                this.SerializeAll(ar, string.Empty);
            }
            catch (DirectoryNotFoundException Exc)
            {
                string strError = string.Format("Directory not found.\n\n{0}", Exc.Message);
                System.Windows.MessageBox.Show(strError, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            catch (UnauthorizedAccessException Exc)
            {
                System.Windows.MessageBox.Show(Exc.Message, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            catch (IOException Exc)
            {
                System.Windows.MessageBox.Show(Exc.Message, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            catch (Exception Exc)
            {
                System.Windows.MessageBox.Show(Exc.Message, "EZ Block Builder", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                if (stream != null)
                    stream.Dispose();
            }

            // The fields are written directly so that no undo snapshot or title refresh is
            // triggered. They are set after the try, whether or not the read succeeded.
            m_bModified = false;
            m_bNew = false;

            // Inputs and periodic outputs are relinked by address after every file load.
            ResolveFunctionBlockLocationsProg(this, Constants.OperationsAppID);
        }

        /// <summary>
        /// Rebinds the Assignment of each available child input and periodic output of prog's root
        /// block to the live pin found at the same device address. Pins whose address has no entry,
        /// or only a null entry, in the lookup keep their current assignment.
        /// </summary>
        protected void ResolveFunctionBlockLocationsProg(Program prog, int iAppID)
        {
            // Lookup values can be null: an address built from an array-assigned property with no
            // pin carrying it is still present as a key. Because of that, every use below checks
            // both the key and the value.
            Dictionary<XSeriesAddress, Pin> dictLookup = prog.GetDeviceAddressLookup();

            List<XSeriesAddress> lstAddrsNotFound = new List<XSeriesAddress>();

            foreach (Pin pin in prog.ComplexFunctionBlock.GetAvailableChildInputs())
            {
                Pin iterPin = pin;
                XSeriesAddress addr = new XSeriesAddress(0, 0, 0, 0);
                addr.FromString(iterPin.AssignmentOLD);

                if (addr != null)
                {
                    if (dictLookup.ContainsKey(addr) && dictLookup[addr] != null)
                    {
                        iterPin.Assignment = dictLookup[addr];
                    }
                }
                else
                {
                    // check for old format: "App.Inst.Array.Reg"
                    if (!string.IsNullOrEmpty(iterPin.AssignmentOLD) && iterPin.AssignmentOLD != "0.0.0.0")
                    {
                        XSeriesAddress addrOld = new XSeriesAddress();
                        addrOld.FromString(iterPin.AssignmentOLD);

                        if (dictLookup.ContainsKey(addrOld) && dictLookup[addrOld] != null)
                            iterPin.Assignment = dictLookup[addrOld];
                    }
                }
            }

            // A periodic output's address comes from its current Assignment pin through
            // GetAddressOfItemNEW on the window's current program. That address is then rebound to
            // the pin at the same address within prog.
            foreach (Pin pin in prog.ComplexFunctionBlock.GetAvailableChildPeriodicOutputs())
            {
                Pin iterPin = pin;
                XSeriesAddress addr = MainWindow.Window.CurrentProgram.GetAddressOfItemNEW(iterPin.Assignment);

                if (addr != null)
                {
                    if (dictLookup.ContainsKey(addr) && dictLookup[addr] != null)
                        iterPin.Assignment = dictLookup[addr];
                }
                else
                {
                    if (iterPin.AssignmentOLD != null && iterPin.AssignmentOLD != "0.0.0.0")
                    {
                        XSeriesAddress addrOld = new XSeriesAddress();
                        addrOld.FromString(iterPin.AssignmentOLD);

                        if (dictLookup.ContainsKey(addrOld) && dictLookup[addrOld] != null)
                            iterPin.Assignment = dictLookup[addrOld];
                    }
                }
            }
        }

        /// <summary>
        /// The single entry point both for storing and for loading. The archive handles the element
        /// for this object under the given instance name, and SerializeBody holds the
        /// field-by-field work.
        /// </summary>
        public void SerializeAll(XmlArchive ar, string strInstance)
        {
            ar.SerializeClass<Program>(strInstance, this);
        }

        /// <summary>
        /// The store and load branches must use the same keys in the same order: mode, alias flag
        /// and file, profile flag and file, internal variables, root block, watched pins.
        /// </summary>
        public void SerializeBody(XmlArchive ar)
        {
            if (ar.IsStoring)
            {
                // The enum is written as its int value, so reordering eOperationalModes would
                // change how existing files load.
                ar.Write("RegisterAssignmentStrategy", (int)m_eOperationalMode);
                ar.Write<bool>("AliasListEnabled", m_bAliasListEnabled);
                // The file name is written only when an archive exists. On load, the "Alias" key
                // is read only when the enabled flag is true.
                if (m_AliasListArchive != null)
                {
                    ar.Write<string>("Alias", m_AliasListArchive.Filename);
                }

                ar.Write<bool>("ProfileEnabled", m_bProfileEnabled);
                if (m_ProfileArchive != null)
                {
                    ar.Write<string>("Profile", m_ProfileArchive.Filename);
                }
                
                // Reads the manager's list field directly, so the unassigned placeholder added by
                // InitVariableList is written along with the rest.
                ar.WriteCollection<InternalVariable>("InternalVariables", m_IVMgr.m_lstVars);

                ar.WriteClass(string.Empty, m_complexFunctionBlock);

                // Pins are stored by fully qualified name, not by reference, because pin objects
                // don't survive a round trip. The load branch resolves the names again with
                // SearchForPin.
                List<FullyQualifiedPinDescriptor> lstPinDescriptors = new List<FullyQualifiedPinDescriptor>();

                foreach (Pin pin in m_lstDebugWatchPins)
                    lstPinDescriptors.Add(new FullyQualifiedPinDescriptor(pin.FullyQualifiedName));

                ar.WriteCollection<FullyQualifiedPinDescriptor>("WatchedPins", lstPinDescriptors);
            }
            else
            {
                // The alias section and the profile section each have their own try, so a broken
                // alias file still lets the profile load.
                try
                {

                    int iRAS = 0;
                    // Read returns false when the key is absent. In that case the current mode is
                    // kept, which is Optimize on a new Program.
                    m_eOperationalMode = (ar.Read<int>("RegisterAssignmentStrategy", ref iRAS)) ? (eOperationalModes)iRAS : m_eOperationalMode;

                    ar.Read("AliasListEnabled", ref m_bAliasListEnabled);
                    // A file name that fails to load, or that yields an empty alias list, leaves
                    // m_AliasListArchive null rather than holding an empty archive.
                    if (m_bAliasListEnabled)
                    {
                        string strFileName = string.Empty;
                        ar.Read("Alias", ref strFileName);
                        m_AliasListArchive = AliasListArchive.LoadAliasFile(strFileName);
                        // An archive with zero entries is treated the same as no archive at all.
                        if ((m_AliasListArchive == null) || (m_AliasListArchive.AliasList.Count < 1))
                        {
                            m_AliasListArchive = null;
                            Console.WriteLine("Unable to load alias list file specified in settings file");
                        }
                    }
                }
                catch (Exception exc)
                {
                    Console.WriteLine("Exception while loading alias list file for program: {0}", exc.ToString());
                }

                // The profile gets the same handling as the alias list: it is read only when
                // enabled, and a null or empty result is discarded.
                try
                {
                    ar.Read("ProfileEnabled", ref m_bProfileEnabled);
                    if (m_bProfileEnabled)
                    {
                        string strFileName = string.Empty;
                        ar.Read("Profile", ref strFileName);
                        m_ProfileArchive = ProfileArchive.LoadProfile(strFileName);
                        if ((m_ProfileArchive == null) || (m_ProfileArchive.ProfileEntries.Count < 1))
                        {
                            m_ProfileArchive = null;
                            Console.WriteLine("Unable to load profile specified in settings file");
                        }
                    }
                }
                catch (Exception exc)
                {
                    Console.WriteLine("Exception while loading profile file for program: {0}", exc.ToString());
                }

                // Resets the manager to just the unassigned placeholder before adding the stored
                // variables. Without this reset, variables from the previous state would stay in
                // the manager.
                InitVariableList();
                m_IVMgr.AddDistinctVars(ar.ReadCollection<InternalVariable>("InternalVariables"));

                // Set before the root block is read, so the archive holds a reference to this
                // program during that read.
                ar.ArchiveProg = this;
                m_complexFunctionBlock = ar.ReadClass<ComplexFunctionBlock>(string.Empty);

                // Watched pins are resolved only after the new block tree exists, since
                // SearchForPin searches the root block. Names that no longer match any pin are
                // dropped.
                List<FullyQualifiedPinDescriptor> aPinDescriptors = (List<FullyQualifiedPinDescriptor>)ar.ReadCollection<FullyQualifiedPinDescriptor>("WatchedPins");
                m_lstDebugWatchPins.Clear();

                foreach (FullyQualifiedPinDescriptor desPin in aPinDescriptors)
                {
                    Pin pinFound = SearchForPin(desPin.FullyQualifiedName);

                    if (pinFound != null)
                       m_lstDebugWatchPins.Add(pinFound);
                }

                // Locked pins are never restored from a file and always start empty after a load.
                m_lstLockedPins.Clear();
            }
        }

        /// <summary>
        /// Leaves the manager holding exactly one variable, the shared unassigned placeholder.
        /// </summary>
        protected void InitVariableList()
        {
            IVMgr.Clear();

            IVMgr.AddVar(InternalVariable.UnassignedVar);
        }

        /// <summary>
        /// Sets Optimize mode and loads the alias list and profile whose file names come from
        /// application settings, looked up in the default AliasLists and Profiles folders. Each one
        /// is set to null if loading throws or yields no entries.
        /// </summary>
        public void SetAliasAndProfileDefaults()
        {
            // set defaults
            OperationalMode = eOperationalModes.Optimize;

            AliasListEnabled = true;
            try
            {
                // The path is the default folder joined with the settings file name by a
                // backslash. An empty setting leaves just the folder followed by a backslash.
                string strFile = string.Format("{0}\\{1}", DefaultAliasListFilePath, Properties.Settings.Default.AliasListFileDefault);
                m_AliasListArchive = AliasListArchive.LoadAliasFile(strFile);
                if ((m_AliasListArchive == null) || (m_AliasListArchive.AliasList.Count < 1))
                {
                    m_AliasListArchive = null;
                    Console.WriteLine("Unable to load alias list file specified in settings file");
                }
            }
            catch (Exception exc)
            {
                m_AliasListArchive = null;
                Console.WriteLine("Unable to load alias list file specified in settings file: {0}", exc.ToString());
            }

            ProfileEnabled = true;
            try
            {
                string strFile = string.Format("{0}\\{1}", DefaultProfileFilePath, Properties.Settings.Default.ProfileFileDefault);
                m_ProfileArchive = ProfileArchive.LoadProfile(strFile);
                if ((m_ProfileArchive == null) || (m_ProfileArchive.ProfileEntries.Count < 1))
                {
                    m_ProfileArchive = null;
                    Console.WriteLine("Unable to load profile specified in settings file");
                }
            }
            catch (Exception exc)
            {
                m_ProfileArchive = null;
                Console.WriteLine("Unable to load profile specified in settings file: {0}", exc.ToString());
            }
        }
        #endregion

        #region Alias and Profile Members
        /// <summary>
        /// Lists application type names from MainWindow.AppTypes, skipping any whose Value appears
        /// in iFilter. When a profile is loaded, only names that have a profile entry with Value
        /// above zero are listed. For example, with types A (Value 3) and B (Value 5), a profile of
        /// A=2 and B=0, and iFilter [3], the result is empty; with iFilter null the result is
        /// ["A"].
        /// </summary>
        public List<string> AliasListApplications(int[] iFilter)
        {
            if (IsProfileLoaded)
            {
                // A cross join of the app types with the profile entries, matched by name. An
                // entry whose Value is zero excludes that application.
                IEnumerable<string> lstAvailableProfiledApps = from appItem in MainWindow.AppTypes from profiledItem in m_ProfileArchive.ProfileEntries where (appItem.Name == profiledItem.Name) && (profiledItem.Value > 0) select profiledItem.Name;
                List<string> lstProfiledApps = lstAvailableProfiledApps.ToList<string>();

                // A null or empty filter excludes nothing.
                if ((iFilter == null) || (iFilter.Length < 1))
                {
                    IEnumerable<string> lstApps = from items in MainWindow.AppTypes from profiledApp in lstProfiledApps where (items.Name == profiledApp) select items.Name;
                    if (lstApps.Count() > 0)
                        return lstApps.ToList<string>();
                    else
                        return new List<string>();
                }
                else
                {
                    IEnumerable<string> lstApps = from items in MainWindow.AppTypes from profiledApp in lstProfiledApps where ((items.Name == profiledApp) && (!iFilter.Contains(items.Value))) select items.Name;
                    if (lstApps.Count() > 0)
                        return lstApps.ToList<string>();
                    else
                        return new List<string>();
                }

            }
            else
            {
                // With no usable profile, every app type is a candidate.
                if ((iFilter == null) || (iFilter.Length < 1))
                {
                    IEnumerable<string> lstApps = from items in MainWindow.AppTypes select items.Name;
                    if (lstApps.Count() > 0)
                        return lstApps.ToList<string>();
                    else
                        return new List<string>();
                }
                else
                {
                    IEnumerable<string> lstApps = from items in MainWindow.AppTypes where !iFilter.Contains(items.Value) select items.Name;
                    if (lstApps.Count() > 0)
                        return lstApps.ToList<string>();
                    else
                        return new List<string>();
                }
            }
        }

        /// <summary>
        /// Returns the category names of the alias entry for the given application. It returns an
        /// empty list when no entry matches, or when SingleOrDefault throws because two entries
        /// share the name and the exception is caught.
        /// </summary>
        public List<string> AliasListCategories(string strApplicationName)
        {
            try
            {
                // AliasList gives an empty list when no archive is loaded, so this then returns
                // null rather than throwing.
                AliasListEntry alias = AliasList.SingleOrDefault(c => c.ApplicationName == strApplicationName);

                if (alias != null)
                {
                    IEnumerable<string> lstCategories = from items in alias.Categories select items.CategoryName;
                    return lstCategories.ToList<string>();
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("Unable to load category list: {0}", exc.ToString());
            }

            return new List<string>();
        }

        /// <summary>
        /// Walks from application to category by name with SingleOrDefault and returns the
        /// parameter names. A missing level, or a duplicate name at any level, gives an empty list.
        /// </summary>
        public List<string> AliasListParameters(string strApplicationName, string strCategoryName)
        {
            try
            {
                AliasListEntry alias = AliasList.SingleOrDefault(c => c.ApplicationName == strApplicationName);

                if (alias != null)
                {
                    AliasCategory category = alias.Categories.SingleOrDefault(c => c.CategoryName == strCategoryName);
                    if (category != null)
                    {
                        IEnumerable<string> lstParameters = from items in category.Parameters select items.ParameterName;
                        return lstParameters.ToList<string>();
                    }
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("Unable to load parameter list: {0}", exc.ToString());
            }

            return new List<string>();
        }

        /// <summary>
        /// Returns the instance names listed under the profile entry for the application. It gives
        /// an empty list when no profile is loaded or no entry matches.
        /// </summary>
        public List<string> ProfileInstanceNames(string strApplicationName)
        {
            try
            {

                if (IsProfileLoaded)
                {
                    AppTypeNode node = m_ProfileArchive.ProfileEntries.SingleOrDefault(s => s.Name == strApplicationName);

                    if (node != null)
                    {
                        IEnumerable<string> lstInstanceNames = from items in node.Instances select items.InstanceName;
                        return lstInstanceNames.ToList<string>();
                    }
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("Unable to load instance name list: {0}", exc.ToString());
            }

            return new List<string>();
        }

        /// <summary>
        /// Looks up the instance name at position iInstanceNum within the named profile entry. It
        /// returns false with an empty name when the profile, the entry or that position is
        /// missing.
        /// </summary>
        public bool GetProfileInstanceName(string strAppName, int iInstanceNum, out string strInstanceName)
        {
            strInstanceName = string.Empty;
            try
            {
                if (IsProfileLoaded)
                {
                    AppTypeNode node = m_ProfileArchive.ProfileEntries.SingleOrDefault(s => s.Name == strAppName);

                    if (node != null)
                    {
                        // The Count check only rejects numbers that are too high. Any exception
                        // from the lookup itself is caught below and turns into false.
                        if ((node.Instances != null) && (node.Instances.Count > iInstanceNum))
                        {
                            strInstanceName = node.Instances[iInstanceNum].InstanceName;
                            return true;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("Unable to extract instance name from profile: {0}", exc.ToString());
            }
            return false;
        }

        /// <summary>
        /// Maps an application, category and parameter name to the parameter's array and register
        /// numbers. Both outputs stay null and false is returned unless all three names match
        /// exactly one item each.
        /// </summary>
        public bool GetAliasArrayAndRegisterValues(string strAliasAppName, string strAliasCategory, string strAliasParameter, out int? iArray, out int? iRegister)
        {
            iArray = null;
            iRegister = null;

            try
            {

                AliasListEntry alias = AliasList.SingleOrDefault(s => s.ApplicationName == strAliasAppName);

                if (alias != null)
                {
                    AliasCategory category = alias.Categories.SingleOrDefault(s => s.CategoryName == strAliasCategory);
                    if (category != null)
                    {
                        AliasParameter param = category.Parameters.SingleOrDefault(s => s.ParameterName == strAliasParameter);
                        if (param != null)
                        {
                            iArray = param.ArrayValue;
                            iRegister = param.RegisterValue;
                            return true;
                        }
                    }
                }

            }
            catch (Exception exc)
            {
                Console.WriteLine("Unable to extract Array and Register values from Alias List: {0}", exc.ToString());
            }
            return false;
        }

        /// <summary>
        /// The reverse of GetAliasArrayAndRegisterValues. It finds the first category and parameter
        /// whose array and register numbers both match, within the alias entry of the given
        /// application ID.
        /// </summary>
        public bool GetAliasArrayAndRegisterNames(int iAppID, int iArray, int iRegister, out string strAliasCategory, out string strAliasParameter)
        {
            strAliasCategory = string.Empty;
            strAliasParameter = string.Empty;

            try
            {
                string strAliasAppName = string.Empty;
                // The numeric ID is turned into the alias application name by MainWindow before
                // the alias list is searched.
                MainWindow.GetAliasAppIDName(iAppID, out strAliasAppName);

                AliasListEntry alias = AliasList.SingleOrDefault(s => s.ApplicationName == strAliasAppName);

                if (alias != null)
                {
                    // Categories are searched in list order and then parameters in list order, so
                    // when two parameters share an address the first one found wins.
                    foreach (AliasCategory category in alias.Categories)
                    {
                        foreach (AliasParameter param in category.Parameters)
                        {
                            if ((param.ArrayValue == iArray) && (param.RegisterValue == iRegister))
                            {
                                strAliasCategory = category.CategoryName;
                                strAliasParameter = param.ParameterName;
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("Unable to extract Array and Register names from Alias List: {0}", exc.ToString());
            }
            return false;
        }

        /// <summary>
        /// True only when an archive exists and its list has at least one entry.
        /// </summary>
        public Boolean IsAliasListLoaded
        {
            get
            {
                if ((m_AliasListArchive != null) && (m_AliasListArchive.AliasList != null) && (m_AliasListArchive.AliasList.Count > 0))
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Returns the instance count for an application from the profile. With no profile loaded
        /// it reports 255 and returns true; with a profile but no matching entry it reports 0. It
        /// returns false, leaving the count null, only when the lookup throws, for example on
        /// duplicate entry names.
        /// </summary>
        public bool GetProfileValue(string strAppName, out short? sNumInstances)
        {
            bool bSuccess = true;

            sNumInstances = null;

            if (IsProfileLoaded)
            {
                try
                {
                    AppTypeNode node = m_ProfileArchive.ProfileEntries.SingleOrDefault(s => s.Name == strAppName);

                    if (node != null)
                    {
                        // The entry's Value is cast to short.
                        sNumInstances = (short)node.Value;
                    }
                    else
                    {
                        sNumInstances = 0;
                    }

                }
                catch (Exception exc)
                {
                    bSuccess = false;
                    Console.WriteLine("Unable to extract profile value from profile list: {0}", exc.ToString());
                }
            }
            else
            {
                // 255 stands for no profile restriction; AliasListApplications likewise lists
                // every app type when no profile is loaded.
                sNumInstances = 255;
            }

            return bSuccess;
        }

        /// <summary>
        /// True only when a profile archive exists with at least one entry. Every profile query
        /// checks this before reading m_ProfileArchive.
        /// </summary>
        public Boolean IsProfileLoaded
        {
            get
            {
                if ((m_ProfileArchive != null) && (m_ProfileArchive.ProfileEntries != null) && (m_ProfileArchive.ProfileEntries.Count > 0))
                    return true;
                else
                    return false;
            }
        }
        #endregion

        #region Misc Methods

        /// <summary>
        /// Searches the whole program through the root block using a pin's fully qualified name.
        /// SerializeBody uses it to restore the watched pins.
        /// </summary>
        public Pin SearchForPin(string strFullyQualifiedName)
        {
            return this.ComplexFunctionBlock.SearchForPin(strFullyQualifiedName);
        }

        /// <summary>
        /// Climbs Parent links to the root block, then asks the main window which program owns that
        /// root. It returns null when the root is not a ComplexFunctionBlock or no window exists.
        /// </summary>
        public static Program GetProgramAssociatedWithFB(FunctionBlock fb)
        {
            Program prog = null;

            // The body returns on its first pass, so this loop acts as a recursive step up one
            // parent at a time.
            while (fb.Parent != null)
            {
                return GetProgramAssociatedWithFB(fb.Parent);
            }

            if (fb is ComplexFunctionBlock && MainWindow.Window != null)
            {
                return MainWindow.Window.GetProgramForCFB(fb as ComplexFunctionBlock);
            }
            return prog;
        }

        /// <summary>
        /// A reference comparison with the window's program under debug, so a different Program
        /// holding the same content counts as not debugging.
        /// </summary>
        public static bool IsProgramInDebugMode(Program prog)
        {
            if (prog == MainWindow.Window.ProgramBeingDebugged)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Recurses into nested complex blocks. For every other block, it sets the Instance byte of
        /// the address of each Pin-derived property marked with ArrayAssignmentAttribute. Each call
        /// has its own try, so an exception stops only the remaining blocks at that level.
        /// </summary>
        private void AssignInstanceValue(ComplexFunctionBlock cfb, int iInstance)
        {
            try
            {
                foreach (FunctionBlock fb in cfb.FunctionBlocks)
                {
                    if (fb is ComplexFunctionBlock)
                    {
                        AssignInstanceValue((ComplexFunctionBlock)fb, iInstance);
                    }
                    else
                    {
                        // The reflective query keeps only properties that carry
                        // ArrayAssignmentAttribute. The Location it captures is not used below.
                        var matches = from props in fb.GetType().GetProperties()
                                      let attributes = Attribute.GetCustomAttribute(props, typeof(ArrayAssignmentAttribute))
                                      where attributes is ArrayAssignmentAttribute
                                      let assign = attributes as ArrayAssignmentAttribute
                                      where assign != null
                                      select new { array = assign.Location, PropInfo = props };

                        foreach (var mat in matches)
                        {
                            // IsSubclassOf is false for the type itself, so a property declared
                            // exactly as Pin is skipped and only derived pin types are updated.
                            if (mat.PropInfo.PropertyType.IsSubclassOf(typeof(Pin)))
                            {
                                Pin pin = (Pin)mat.PropInfo.GetValue(fb, null);
                                // The pin is written back through the property setter after its
                                // address is changed.
                                pin.Address.Instance = (byte)iInstance;
                                mat.PropInfo.SetValue(fb, pin, null);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("Exception while assigning instances to program items: {0}", exc.ToString());
            }
        }

        /// <summary>
        /// Resolves an old-style text tag to a device address, starting in cfbTarget. Three forms
        /// are handled: "Block:Property", four dotted numbers, or a bare block name. Boundary
        /// blocks are followed through their stored assignment text, and null is returned when
        /// nothing resolves.
        /// </summary>
        public XSeriesAddress GetAddressOfItemOLD(ComplexFunctionBlock cfbTarget, String strItemTag)
        {
            if (cfbTarget != null && !string.IsNullOrEmpty(strItemTag))
            {
                // Preset with the operations app and this program's instance. Only the dotted form
                // and the external location case overwrite these two fields.
                XSeriesAddress xsAddr = new XSeriesAddress();
                xsAddr.AppID = Constants.OperationsAppID;
                xsAddr.Instance = (byte)Instance;
                string[] args = strItemTag.Split(':');
                string[] argsOLD = strItemTag.Split('.');
                // For "Block:Property", the block is looked up among cfbTarget's direct children.
                if (args.Length == 2)
                {
                    FunctionBlock fbRef = GetFunctionBlock(cfbTarget, args[0]);
                    if (fbRef != null)
                    {
                        // A nested complex block is entered, and the remaining text after the
                        // colon is resolved inside it.
                        if (fbRef is ComplexFunctionBlock)
                        {
                            return GetAddressOfItemOLD(fbRef as ComplexFunctionBlock, args[1]);
                        }
                        else if (fbRef is ComplexValueOutput)
                        {
                            // Output boundary blocks forward to whatever their input's stored
                            // assignment text names, resolved again within the same block.
                            ComplexValueOutput cvo = fbRef as ComplexValueOutput;
                            if (cvo.Input != null)
                            {
                                return GetAddressOfItemOLD(cfbTarget, cvo.Input.AssignmentOLD);
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else if (fbRef is ComplexReferenceOutput)
                        {
                            ComplexReferenceOutput crf = fbRef as ComplexReferenceOutput;
                            if (crf.Input != null)
                            {
                                return GetAddressOfItemOLD(cfbTarget, crf.Input.AssignmentOLD);
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else
                        {
                            // An ordinary block supplies the register, and the named property
                            // supplies the array number. If the property has no array value, the
                            // code falls through to the final null.
                            xsAddr.Register = (ushort)fbRef.Register;
                            int? arrayValue = fbRef.GetArrayValueForProperty(args[1]);
                            if (arrayValue != null)
                            {
                                xsAddr.Array = (byte)arrayValue;
                                return xsAddr;
                            }
                        }
                    }
                }
                else if (argsOLD.Length == 4)
                {
                    try
                    {
                        byte byteApp = (byte)int.Parse(argsOLD[0]);
                        byte byteInst = (byte)int.Parse(argsOLD[1]);
                        byte byteArr = (byte)int.Parse(argsOLD[2]);
                        ushort usReg = (ushort)int.Parse(argsOLD[3]);

                        xsAddr.AppID = byteApp;
                        xsAddr.Instance = byteInst;
                        xsAddr.Array = byteArr;
                        xsAddr.Register = usReg;

                        return xsAddr;
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine("Unable to parse 4-tuple from {0}: {1}", strItemTag, exc.ToString());
                    }
                }
                else if (args.Length == 1)
                {
                    // check if this is an external location function block
                    FunctionBlock fbRef = GetFunctionBlock(cfbTarget, args[0]);
                    // A bare block name resolves according to the block's kind; unknown names fall
                    // through to null.
                    if (fbRef != null)
                    {
                        if (fbRef is ExternalLocationFunctionBlock)
                        {
                            // if so, return assigned output address
                            try
                            {
                                ExternalLocationFunctionBlock fbExt = fbRef as ExternalLocationFunctionBlock;
                                xsAddr.AppID = fbExt.Output.Address.AppID;
                                xsAddr.Instance = fbExt.Output.Address.Instance;
                                xsAddr.Array = fbExt.Output.Address.Array;
                                xsAddr.Register = fbExt.Output.Address.Register;

                                return xsAddr;
                            }
                            catch (Exception exc)
                            {
                                Console.WriteLine("Unable to get address of external location {0}: {1}", fbRef.Name, exc.ToString());
                            }
                        }
                        else if (fbRef is ComplexValueOutput)
                        {
                            ComplexValueOutput cvo = fbRef as ComplexValueOutput;
                            if (cvo.Input != null)
                            {
                                return GetAddressOfItemOLD(cfbTarget, cvo.Input.AssignmentOLD);
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else if (fbRef is ComplexReferenceOutput)
                        {
                            ComplexReferenceOutput crf = fbRef as ComplexReferenceOutput;
                            if (crf.Input != null)
                            {
                                return GetAddressOfItemOLD(cfbTarget, crf.Input.AssignmentOLD);
                            }
                            else
                            {
                                return null;
                            }
                        }
                        else if (fbRef is ComplexValueInput)
                        {
                            // Input boundary blocks point outside cfbTarget, so their stored
                            // assignment text is resolved in the parent block.
                            ComplexValueInput fbCfv = fbRef as ComplexValueInput;
                            if (fbCfv.ComplexInputPin != null)
                                return GetAddressOfItemOLD(cfbTarget.Parent as ComplexFunctionBlock, fbCfv.ComplexInputPin.AssignmentOLD);
                            else
                                return null;
                        }
                        else if (fbRef is ComplexReferenceInput)
                        {
                            ComplexReferenceInput fbRef2 = fbRef as ComplexReferenceInput;
                            if (fbRef2.ComplexInputPin != null)
                                return GetAddressOfItemOLD(cfbTarget.Parent as ComplexFunctionBlock, fbRef2.ComplexInputPin.AssignmentOLD);
                            else
                                return null;
                        }
                        else
                        {
                            // An ordinary block named on its own resolves to its "Output"
                            // property's array number, together with its register.
                            int? arrayValue = fbRef.GetArrayValueForProperty("Output");
                            if (arrayValue != null)
                            {
                                xsAddr.Array = (byte)arrayValue;
                                xsAddr.Register = (ushort)fbRef.Register;
                                return xsAddr;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Computes the device address a pin stands for. Pins on boundary blocks are first traced
        /// to their real source with GetDeferencedPin. It returns null when the pin or its address
        /// is null.
        /// </summary>
        public XSeriesAddress GetAddressOfItemNEW(Pin pinTarget)
        {
            XSeriesAddress xsAddr = new XSeriesAddress();

            if (pinTarget != null && pinTarget.Address != null)
            {
                // When this flag remains true, the result's app and instance are replaced by the
                // operations app and this program's instance.
                bool bSetInstance = true;

                // if the pin's function block is not a child of the cfb, it is external location
                if (pinTarget.FunctionBlock != null)
                {
                    Pin pinDeferenced;

                    // For a complex value input, the instance is replaced unless the source pin
                    // sits on an external location block. If the trace finds no source, the result
                    // keeps its default fields apart from that app and instance.
                    if (pinTarget.FunctionBlock is ComplexValueInput)
                    {
                        pinDeferenced = GetDeferencedPin(pinTarget);
                        if (pinDeferenced != null && pinDeferenced.Address != null)
                        {
                            pinDeferenced.Address.CopyTo(xsAddr);

                            // set instance only if the deferenced pin is not an external location pin
                            // this is so copied pins get the right instance
                            if (pinDeferenced.FunctionBlock is ExternalLocationFunctionBlock)
                                bSetInstance = false;
                        }
                    }
                    else if (pinTarget.FunctionBlock is ComplexReferenceOutput)
                    {
                        // The other boundary kinds keep the source pin's own instance and app.
                        bSetInstance = false;

                        pinDeferenced = GetDeferencedPin(pinTarget);
                        if (pinDeferenced != null && pinDeferenced.Address != null)
                        {
                            pinDeferenced.Address.CopyTo(xsAddr);
                        }
                    }
                    else if (pinTarget.FunctionBlock is ComplexFunctionBlock)
                    {
                        // Only supplier pins on a complex block are traced. For other pin types,
                        // nothing is copied, and the default address receives the operations app
                        // and this program's instance.
                        if (pinTarget.PinType == PinType.ValueSupplier)
                        {
                            bSetInstance = false;

                            pinDeferenced = GetDeferencedPin(pinTarget);
                            if (pinDeferenced != null && pinDeferenced.Address != null)
                            {
                                pinDeferenced.Address.CopyTo(xsAddr);
                            }
                        }
                        else if (pinTarget.PinType == PinType.ReferenceSupplier)
                        {
                            bSetInstance = false;

                            pinDeferenced = GetDeferencedPin(pinTarget);
                            if (pinDeferenced != null && pinDeferenced.Address != null)
                            {
                                pinDeferenced.Address.CopyTo(xsAddr);
                            }
                        }
                    }
                    else if (pinTarget.FunctionBlock is ComplexValueOutput)
                    {
                        bSetInstance = false;

                        pinDeferenced = GetDeferencedPin(pinTarget);
                        if (pinDeferenced != null && pinDeferenced.Address != null)
                        {
                            pinDeferenced.Address.CopyTo(xsAddr);
                        }
                    }
                    else if (pinTarget.FunctionBlock is ComplexReferenceInput)
                    {
                        bSetInstance = false;

                        pinDeferenced = GetDeferencedPin(pinTarget);
                        if (pinDeferenced != null && pinDeferenced.Address != null)
                        {
                            pinDeferenced.Address.CopyTo(xsAddr);
                        }
                    }
                    else
                    {
                        // don't overwrite instance
                        bSetInstance = false;

                        pinTarget.Address.CopyTo(xsAddr);
                    }
                }
                else
                {
                    // A pin with no function block copies its own address, and then has its app
                    // and instance replaced because the flag stays true.
                    pinTarget.Address.CopyTo(xsAddr);
                }

                if (bSetInstance)
                {
                    xsAddr.AppID = Constants.OperationsAppID;
                    xsAddr.Instance = (byte)Instance;
                }
            }
            else
            {
                xsAddr = null;
            }

            return xsAddr;
        }

        /// <summary>
        /// Follows a pin through the boundary blocks of complex blocks until it reaches a pin on an
        /// ordinary block, recursing while the current result still sits on a boundary block or a
        /// complex block. It returns null wherever a link in the chain is unassigned.
        /// </summary>
        public static Pin GetDeferencedPin(Pin pinTarget)
        {
            Pin pinReference = null;

            if (pinTarget != null)
            {
                // A pin on a complex block itself is matched to the inner boundary block that has
                // the same name as the pin's label.
                if (pinTarget.FunctionBlock is ComplexFunctionBlock)
                {
                    ComplexFunctionBlock cfb = (pinTarget.FunctionBlock as ComplexFunctionBlock);
                    // Whether the pin is an input or an output decides which inner block kinds are
                    // followed; any other inner block gives null.
                    FunctionBlock fb = cfb.GetFunctionBlock(pinTarget.Label);

                    if (pinTarget.IsInputPin())
                    {
                        if (fb is ComplexValueInput)
                            pinReference = (fb as ComplexValueInput).ComplexInputPin.Assignment;
                        else if (fb is ComplexReferenceInput)
                            pinReference = cfb.GetOutputPin(pinTarget.Label).Assignment;
                    }
                    else
                    {
                        if (fb is ComplexValueOutput)
                            pinReference = cfb.GetOutputPin(pinTarget.Label);
                        else if (fb is ComplexReferenceOutput)
                        {
                            Pin outputPin = cfb.GetOutputPin(pinTarget.Label);
                            if (outputPin != null)
                                pinReference = outputPin.Assignment;
                        }
                    }
                }
                else if (pinTarget.FunctionBlock is ComplexValueInput)
                {
                    // A value input leads out through its complex input pin's assignment.
                    ComplexValueInput cvi = (pinTarget.FunctionBlock as ComplexValueInput);
                    if (cvi.ComplexInputPin != null)
                        pinReference = cvi.ComplexInputPin.Assignment;
                }
                else if (pinTarget.FunctionBlock is ComplexReferenceInput)
                {
                    ComplexReferenceInput cri = (pinTarget.FunctionBlock as ComplexReferenceInput);
                    if (cri.ComplexInputPin != null)
                        pinReference = cri.Output.Assignment;
                }
                else if (pinTarget.FunctionBlock is ComplexValueOutput)
                {
                    pinReference = pinTarget.Assignment;
                }
                else if (pinTarget.FunctionBlock is ComplexReferenceOutput)
                {
                    ComplexReferenceOutput cro = (pinTarget.FunctionBlock as ComplexReferenceOutput);
                    if (cro.ComplexOutputPin != null)
                        pinReference = cro.ComplexOutputPin.Assignment;
                }
                else
                {
                    // A pin on an ordinary block already is the source and ends the chain.
                    pinReference = pinTarget;
                }

                // if the result is still a complex function block I/O pin, deference it further
                if (pinReference != null &&
                        (pinReference.FunctionBlock is ComplexValueInput ||
                        pinReference.FunctionBlock is ComplexReferenceInput ||
                        pinReference.FunctionBlock is ComplexValueOutput ||
                        pinReference.FunctionBlock is ComplexReferenceOutput ||
                        pinReference.FunctionBlock is ComplexFunctionBlock))
                {
                    return GetDeferencedPin(pinReference);
                }
            }
            return pinReference;
        }

        /// <summary>
        /// Collects every pin, within cfb and its nested blocks, whose Assignment has the same full
        /// name and pin type as pinTarget. Pins on the nested complex blocks themselves are not
        /// checked; only the blocks inside them are.
        /// </summary>
        public static List<Pin> GetPinReferences(ComplexFunctionBlock cfb, Pin pinTarget)
        {
            List<Pin> lstRefs = new List<Pin>();

            foreach (FunctionBlock fb in cfb.FunctionBlocks)
            {
                if (fb is ComplexFunctionBlock)
                {
                    lstRefs.AddRange(GetPinReferences(fb as ComplexFunctionBlock, pinTarget));
                }
                else
                {
                    List<Pin> lstChildPins = fb.GetPinList(true);
                    foreach (Pin pinChild in lstChildPins)
                    {
                        // Matching uses full names and pin type rather than reference equality, so
                        // a pin assigned to an equivalent pin object still counts.
                        if (pinChild.Assignment != null &&
                            pinTarget.ToFullName() == pinChild.Assignment.ToFullName() &&
                            pinTarget.PinType == pinChild.Assignment.PinType)
                        {
                            lstRefs.Add(pinChild);
                        }
                    }
                }
            }

            return lstRefs;
        }

        /// <summary>
        /// Returns the first direct child of cfb with the given name, or null. Nested blocks are
        /// not searched.
        /// </summary>
        private FunctionBlock GetFunctionBlock(ComplexFunctionBlock cfb, string strFunctionBlockName)
        {
            FunctionBlock fbReturn = null;

            try
            {
                foreach (FunctionBlock fb in cfb.FunctionBlocks)
                {
                    if (fb.Name == strFunctionBlockName)
                    {
                        return fb;
                    }
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("Exception while trying to get EZ block instance by name: {0}", exc.ToString());
            }
            return fbReturn;
        }

        /// <summary>
        /// Maps device addresses to pins for the root block's direct children only. For each
        /// array-assigned property, it builds the address from the operations app, this program's
        /// instance, the property's array location and the block's register. For example, instance
        /// 2, array 3 and register 12 give (operations app, 2, 3, 12).
        /// </summary>
        public Dictionary<XSeriesAddress, Pin> GetDeviceAddressLookup()
        {
            Dictionary<XSeriesAddress, Pin> dictAddrLookup = new Dictionary<XSeriesAddress, Pin>();

            foreach (FunctionBlock fb in ComplexFunctionBlock.FunctionBlocks)
            {
                // Reflective query to get all array-assigned properties of the current function block
                var matches = from props in fb.GetType().GetProperties()
                              let attributes = Attribute.GetCustomAttribute(props, typeof(FBConfigurablePropertyAttribute))
                              let arrayAttributes = Attribute.GetCustomAttribute(props, typeof(ArrayAssignmentAttribute))
                              let assign = attributes as FBConfigurablePropertyAttribute
                              let array = arrayAttributes as ArrayAssignmentAttribute
                              where array != null
                              select new { strDesc = assign.Description, ArrayNumber = array.Location, PropInfo = props };

                // One candidate address per array-assigned property. Every pin of the block is
                // then compared against it.
                foreach (var mat in matches)
                {
                    XSeriesAddress addr = new XSeriesAddress();
                    addr.AppID = Constants.OperationsAppID;
                    addr.Instance = (byte)Instance;
                    addr.Array = (byte)mat.ArrayNumber;
                    addr.Register = (ushort)fb.Register;


                    try
                    {
                        List<Pin> lstPins = fb.GetPinList(false);

                        foreach (Pin pin in lstPins)
                        {
                            // A pin whose address equals the candidate takes the slot. A later
                            // matching pin overwrites an earlier one.
                            if (addr.Equals(pin.Address))
                            {
                                if (!dictAddrLookup.ContainsKey(addr))
                                    dictAddrLookup.Add(addr, pin);
                                else
                                    dictAddrLookup[addr] = pin;
                            }
                            else
                            {
                                // Non-matching pins only reserve the key with null when it is
                                // absent, so they never overwrite a pin already found.
                                if (!dictAddrLookup.ContainsKey(addr))
                                    dictAddrLookup.Add(addr, null);
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine("Unable to add <{0}> to adddress lookup dictionary: {1}", mat.PropInfo.Name, exc.ToString());
                    }
                }
            }

            return dictAddrLookup;
        }

        /// <summary>
        /// Passes the whole block tree to the root block's own synchronization. LoadFileFromMemory
        /// calls it after relinking.
        /// </summary>
        public void SynchronizePinAddresses()
        {
            this.ComplexFunctionBlock.SynchronizePinAddresses();
        }
        #endregion

        #region IDesignerItem

        /// <summary>
        /// Always returns false, so no program is ever reported as matching another.
        /// </summary>
        public bool HasSameConfigurationAs(Program progTarget)
        {
            return false;
        }

        #endregion

        #region Complex Function Block Functions

        /// <summary>
        /// True when the root block has at least one direct child block.
        /// </summary>
        public bool ContainsFunctionBlocks()
        {
            return (this.ComplexFunctionBlock.FunctionBlocks.Count > 0);
        }
        #endregion
    }
}
