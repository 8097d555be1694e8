/*
 * Lets the user pick an application instance on a connected device and rebuild it as a designer
 * program, both from a configuration file stored on the device and from block and variable
 * registers that are read one value at a time. A single BackgroundWorker does two jobs: it first
 * fetches the filtered application table, and then, after its DoWork and RunWorkerCompleted
 * handlers are swapped, it loads the selected application. Both load paths write to shared fields:
 * the downloaded file name, the register-built program and its temp file. The UI-thread completion
 * handler compares those results, merges layout between them and hands one to the main window.
 * Cancellation flows from the Cancel button or a window close into CancelAsync, and log and
 * progress callbacks turn it into a device abort.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using FunctionBlockDesigner.Extensions;
using X_Series_Comm;
using Var = X_Series_Comm.Variable;

namespace FunctionBlockDesigner {
	/// <summary>
	/// Interaction logic for LoadFileFromDeviceWindow.xaml
	/// </summary>
	public partial class LoadFileFromDeviceWindow : Window {
        /// <summary>
        /// Auto-layout grid: blocks start at (24, 24) and step 120 to the right. Once X passes 840,
        /// the next block goes back to X 24 one row (120) lower. Starting from X 24, a row holds
        /// eight blocks, the last at X 864.
        /// </summary>
        private const double	c_dXInitialPosition = 24;
        private const double c_dYInitialPosition = 24;
        private const double c_dPosIncrement = 120;
        private const double c_dXMaximum = 840;        

		private static Assembly s_assembly = Assembly.GetExecutingAssembly();

		/// <summary>
		/// Application table from the device, filtered to the Operations app ID. The worker
		/// replaces it wholesale, and it is used to fill the list.
		/// </summary>
		private List<DeviceApplication> m_lstAppTable = new List<DeviceApplication>();
		/// <summary>
		/// Reused for the table read and for every load; its handlers are swapped instead of a new
		/// worker being made. Its IsBusy therefore also gates Load and the Load button.
		/// </summary>
		private BackgroundWorker m_bgwCommWorker = null;
		/// <summary>
		/// Set once AbortConnect has returned. After that, the table handler skips its work and the
		/// load handler only closes the window.
		/// </summary>
		private bool m_bAbortConnectionIssued = false;

		/// <summary>
		/// Application whose load was last started; null until Load runs.
		/// </summary>
		public DeviceApplication SelectedApplication {
			get { return m_daSelected; }
		}

		private DeviceApplication m_daSelected = null;
		/// <summary>
		/// Local path of the configuration file downloaded from the device. It stays empty when no
		/// device is connected or the download throws, and an empty value makes the completion
		/// handler skip the file path.
		/// </summary>
		private string m_strFileNameToOpen = string.Empty;
		/// <summary>
		/// Temp file that the register-built program is exported to on the worker and loaded back
		/// from on the UI thread.
		/// </summary>
		private string m_strProgFromRegistersInDeviceTempFile = string.Empty;
		/// <summary>
		/// Program rebuilt from device registers; null when the register read is cancelled between
		/// block kinds.
		/// </summary>
		private Program m_progFromRegisters = null;
        /// <summary>
        /// Running layout position for blocks created while reading registers and resolving links.
        /// It is reset at the start of each register read and advanced after each created block.
        /// </summary>
        private double m_dX = c_dXInitialPosition;
        private double m_dY = c_dYInitialPosition;
		/// <summary>
		/// Set through the out parameter of GetFilteredAppTable; stays false if that call throws.
		/// </summary>
		private bool m_bConnectedToDevice = false;
		/// <summary>
		/// When false, the user is not asked to choose, and the register version wins whenever the
		/// file and register configurations differ.
		/// </summary>
		private bool m_bAllowLoadFromFile = true;

        /// <summary>
        /// The main window owns this window, and the flag decides whether the file-versus-registers
        /// prompt may be shown.
        /// </summary>
        public LoadFileFromDeviceWindow(bool bAllowLoadFromFile) {
			InitializeComponent();
			this.Owner = MainWindow.Window;
			m_bAllowLoadFromFile = bAllowLoadFromFile;
        }

        /// <summary>
        /// Order on load: subscribe to log messages so status text and abort checks run, build the
        /// worker wired for the table read, make sure a device object exists, then start the
        /// worker.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
			// Stays disabled until a single row is selected while the worker is idle.
			btnLoad.IsEnabled = false;

			Communications.LogMessage += new Communications.LogMessageEventHandler(Communications_LogMessage);

			m_bgwCommWorker = new BackgroundWorker();
			// Required for CancelAsync, which throws on a worker that does not support
			// cancellation.
			m_bgwCommWorker.WorkerSupportsCancellation = true;
			m_bgwCommWorker.DoWork += new DoWorkEventHandler(DoWork_GetAppTable);
			m_bgwCommWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerCompleted_GetAppTable);

			// If creating the device fails, all connections are closed and creation is tried once
			// more. The second result is not checked, so a missing device shows up later as a
			// failed table read.
			if (!Communications.IsConnected) {
				Communications.Log("Creating device manager");
				if (Communications.DeviceComm.CreateDevice() == false) {
					Communications.DeviceComm.CloseConnections();
					Communications.DeviceComm.CreateDevice();
				}
			}

			// Progress events are the place where a pending cancel turns into an AbortConnect call
			// on the device. The application table read is started here on the UI thread before the
			// worker begins to gather the filtered table; without a device the worker's read fails
			// and is reported as such.
			if (XSeriesComm.Device != null) {
				XSeriesComm.Device.ConnectionProgressChangedEvent += new Device.ConnectionProgressChangedEventHandler(ConnectionProgressChanged);
				XSeriesComm.Device.ReadAppTableFromDevice();
			}
			m_bgwCommWorker.RunWorkerAsync();  // Spawn background worker to read app table from device
        }

        /// <summary>
        /// Runs for every logged message, so a pending cancellation is acted on at the next log
        /// line, even during a long register read.
        /// </summary>
        private void Communications_LogMessage(string strMessage) {
			PerformAbortIfRequired();
            ucCommStatus.WriteStatus(strMessage);
        }

        /// <summary>
        /// Runs on the worker thread. If the call throws, the exception goes only to the console
        /// and the table stays empty after Clear. A failed connection is then routed through
        /// ConnectionProgressChanged, so a cancel pending at that moment still reaches
        /// PerformAbortIfRequired.
        /// </summary>
        private void DoWork_GetAppTable(object sender, DoWorkEventArgs e) {
			m_bConnectedToDevice = false;

			try {
				m_lstAppTable.Clear();
				m_lstAppTable = Communications.GetFilteredAppTable(new int[] { Constants.OperationsAppID }, true, out m_bConnectedToDevice);
			} catch(Exception ex) {
				Console.WriteLine("Exception while getting App Table from device: {0}", ex.ToString());
			}

			if (!m_bConnectedToDevice) {
				ConnectionProgressChanged(Constants.ConnectionFailureProgessCode); // Pretend that connection timed out
			}
        }

        /// <summary>
        /// Runs on the UI thread. When no abort was issued, it fills the list and swaps the
        /// completion handler so the next run of the worker ends in
        /// RunWorkerCompleted_LoadApplication. A null or empty table only logs an error and leaves
        /// the list empty.
        /// </summary>
        private void RunWorkerCompleted_GetAppTable(object sender, RunWorkerCompletedEventArgs e) {
			// We get to this point 1) if we successfully got an app table from the device 2) We didn't
			// get an app table due to an error, device not connected, or user clicked cancel.

			listView1.Items.Clear();

			if(!m_bAbortConnectionIssued) {
                // Removing before adding keeps exactly one completion handler attached; removing a
                // delegate that is not attached does nothing.
                m_bgwCommWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(RunWorkerCompleted_GetAppTable);

				if(m_lstAppTable == null || m_lstAppTable.Count == 0) {
					Communications.Log("ERROR while retrieving application table from device.");
				} else {
					foreach(DeviceApplication da in m_lstAppTable) {
						listView1.Items.Add(new DevAppListViewDataItem(da));
					}
				}
    
                // From here on, every run of the worker ends in the load handler; the table is
                // read only once per window.
                m_bgwCommWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerCompleted_LoadApplication);
			}
        }

        /// <summary>
        /// Runs on the worker thread for the selected row. It first downloads the configuration
        /// file (only when connected), then rebuilds the program from registers and exports it to a
        /// temp file so the UI thread can load both results the same way. Each stage catches its
        /// own exceptions, so a failed download still lets the register read run. A pending cancel
        /// stops the work between stages and detaches the log handler.
        /// </summary>
        private void DoWork_LoadApplication(object sender, DoWorkEventArgs e) {

            // Try to load first from the config file on the device

            try {
                if (Communications.IsConnected) {
                    
                    // On incompatible firmware the user is asked. Any answer but OK returns before
                    // the register read without setting e.Cancel, so the load completion handler
                    // still runs.
                    if (!Communications.DeviceIsCompatible) {
                        var result = MessageBox.Show(String.Format("Device support for Operations applications revision {0} was not detected.  EZ Block Builder may not be able to transfer Operations applications from the connected device." +
                            "  To attempt the transfer anyway, select OK.", FunctionBlockDesigner.Properties.Settings.Default.CompatibleDeviceFirmware), "Operations revision",
                            MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.OK);
                        if (result != MessageBoxResult.OK) {
                            Communications.Log("Load operation cancelled");
                            return;
                        }
                    }

		            Communications.Log(String.Format("Downloading configuration file for App ID {0}, Instance {1}", m_daSelected.AppID, m_daSelected.Instance));

		            // The returned local path is what the completion handler opens with LoadFile.
		            m_strFileNameToOpen = Communications.ReadOperationsAppFromDevice(m_daSelected.AppID, m_daSelected.Instance, null);

		            Communications.Log("Configuration file downloaded and saved to local disk");
                }
            } catch(Exception ex) {
                Console.WriteLine("Exception while loading Operations app from file on device: {0}", ex.ToString());
            }

            // Next, try to load from registers at the same time

            // If we reach here and the BGW cancellation is pending, that means that the user clicked the X. Just return.
            if (m_bgwCommWorker.CancellationPending) {
				// A cancel seen after the file stage skips the register read entirely. e.Cancel
				// marks the result as cancelled, and the log handler is detached so no more status
				// writes or abort checks arrive.
				Communications.LogMessage -= new Communications.LogMessageEventHandler(Communications_LogMessage);  // Make sure that this is unassigned
                e.Cancel = true;
                return;
            }

            try {

                Communications.Log("Attempting to load configuration from device registers");

				// Returns null when a cancel is seen between block kinds.
				m_progFromRegisters = LoadDeviceConfigurationFromRegisters(m_daSelected.AppID, m_daSelected.Instance);

                if (m_progFromRegisters != null && m_progFromRegisters.ComplexFunctionBlock != null && m_daSelected != null) {
                    // Stamps the selected instance onto every block so the register program
                    // matches the instance it was read from.
                    m_progFromRegisters.ComplexFunctionBlock.SetAllInstances(m_daSelected.Instance);
                }

                if (m_bgwCommWorker.CancellationPending) {
					// Second cancel check, after the slow register read; returning here skips the
					// export.
					Communications.LogMessage -= new Communications.LogMessageEventHandler(Communications_LogMessage);  // Make sure that this is unassigned
                    e.Cancel = true;
                    return;
                }

                // The program goes through a file so the completion handler can reload it with
                // LoadFile on the UI thread, just as it does the downloaded file. A null program
                // throws at ExportToFile and is caught below.
                m_strProgFromRegistersInDeviceTempFile = MainWindow.Window.GetTempFileName();
                m_progFromRegisters.ExportToFile(m_strProgFromRegistersInDeviceTempFile, m_progFromRegisters.Instance);

            } catch(Exception ex) {
                Console.WriteLine("Exception while loading Operations app from registers on device: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Runs on the UI thread after a load. It loads the downloaded file into a fresh program,
        /// reloads the register program from its temp file, and then picks which one becomes the
        /// main window's current program. The file version wins when only it has blocks, when the
        /// two match, or when their configurations agree. The register version wins when only it
        /// loaded. Otherwise the file layout is merged into the register blocks and the user may be
        /// asked to choose. If nothing is opened, the window stays up.
        /// </summary>
        private void RunWorkerCompleted_LoadApplication(object sender, RunWorkerCompletedEventArgs e) {
            // We get to this point 1) if we successfully loaded the selected application 2) We didn't
            // load it due to an error, device not connected, user clicked cancel, or user
            // canceled out of load from file.

            // Close the window
            // Update main window w/ contents

            if (!m_bAbortConnectionIssued) {
                // Always created, even without a downloaded file, so the branch tests below can
                // call ContainsFunctionBlocks on it.
                Program	progFromFileInDevice = new Program();

                // Set the instance number. Must do this, otherwise we get weird behavior when loading an application from a device other than the default device.
                if (m_daSelected != null)
                {
                    progFromFileInDevice.Instance = m_daSelected.Instance;
                }
				bool	bFileRead = false;

                // Load from file if it was able to convert
                try {
					// An empty name means no file was downloaded, and bFileRead then stays false.
					if(string.IsNullOrEmpty(m_strFileNameToOpen) == false) {
		                string	strDevAppName = System.IO.Path.GetFileNameWithoutExtension(m_strFileNameToOpen);
						
						// Made current for LoadFile only; the program chosen below gets the tab.
						MainWindow.Window.SetCurrentProgram(progFromFileInDevice, progFromFileInDevice.ProgramName, false);
						progFromFileInDevice.LoadFile(m_strFileNameToOpen, progFromFileInDevice.Instance);
						if(progFromFileInDevice.ComplexFunctionBlock != null) {
							// Reapplies the selected instance after LoadFile, as the register path
							// does.
							progFromFileInDevice.ComplexFunctionBlock.SetAllInstances(progFromFileInDevice.Instance);
						}

			            bFileRead = true;
					}
                } catch(Exception ex) {
					Communications.Log(string.Format("Unable to load designer program file from App ID {0}, Instance {1}", m_daSelected.AppID, m_daSelected.Instance));
                    Console.WriteLine("Exception while attempting to load file from device: {0}", ex.ToString());
                }
				
				bool bRegistersLoaded = false;

                try {
                    // Reading ProgramName from a null register program throws here. The handler
                    // below then leaves bRegistersLoaded false, and the branches fall back to the
                    // file or to nothing.
                    MainWindow.Window.SetCurrentProgram(m_progFromRegisters, m_progFromRegisters.ProgramName, false);
                    m_progFromRegisters.LoadFile(m_strProgFromRegistersInDeviceTempFile, m_progFromRegisters.Instance);
                    if (m_progFromRegisters.ComplexFunctionBlock != null)
                    {
                        m_progFromRegisters.ComplexFunctionBlock.SetAllInstances(m_progFromRegisters.Instance);
                    }

					bRegistersLoaded = true;
                } catch(Exception ex) {
                    Console.WriteLine("Exception while attempting to load file from device registers: {0}", ex.ToString());
                }
				
				Communications.Log("Load operations complete.");
                // The load handlers stay attached, so the worker is ready for another selection
                // from the same list.
                m_bgwCommWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(RunWorkerCompleted_LoadApplication);
                // The window now offers Close and Load again; the branches below that open nothing
                // put the Cancel caption back.
                btnDismiss.Content = "Close";
                btnLoad.IsEnabled = true;
                m_bgwCommWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerCompleted_LoadApplication);

                bool closeWindow = true;
                // Evaluated before the branches below; with no register program the file version
                // is opened.
                bool programsMatch = progFromFileInDevice.ContainsFunctionBlocks() && m_progFromRegisters != null && progFromFileInDevice.ComplexFunctionBlock.Equals(m_progFromRegisters.ComplexFunctionBlock);

                // If a file was read successfully and contains function blocks
                if (progFromFileInDevice.ContainsFunctionBlocks() && bFileRead == true) {
                    // Merging is considered only when the register program loaded, has blocks and
                    // differs block for block from the file. HasSameConfigurationAs then gives a
                    // second comparison before anything is changed.
                    if ((bRegistersLoaded != false && m_progFromRegisters.ContainsFunctionBlocks()) && !programsMatch) {
                        if (!progFromFileInDevice.HasSameConfigurationAs(m_progFromRegisters)) {
					        // The register program takes the file's scale so the copied positions
					        // and sizes appear as they did in the file.
					        m_progFromRegisters.ComplexFunctionBlock.BlockScale = progFromFileInDevice.ComplexFunctionBlock.BlockScale;

							// This little bit of LINQ hotness matches up function blocks that are in the register list with the same
							// function blocks in the file. Then, it loads the file data into the register data and
							// then sorts by X position.
							var extractedRegisterInfoQuery =
								(from regItem in m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks
									from fileItem in progFromFileInDevice.ComplexFunctionBlock.FunctionBlocks
									where regItem.IsSameFunctionBlockAs(fileItem)
									orderby fileItem.X
									select new { FB = fileItem, fileItem.Register, fileItem.Type, fileItem.Name, fileItem.X, fileItem.Y, fileItem.Width, fileItem.ShowPins, fileItem.Comment, fileItem.Height });

							// Cross join of register and file blocks: a file block appears once
							// for each register block it matches. The list is sorted by file X, so
							// Last gives the largest X among matched blocks.
							var	extractedRegisterInfoList = extractedRegisterInfoQuery.ToList();

							if(extractedRegisterInfoList.Count > 0) {
								// Example: matched file blocks at (100, 40), (500, 300) and (320,
								// 180) give a largest X of 500. After the sort by Y, the largest Y
								// is 300. Unmatched register blocks then continue from (500, 300).
								double dProgramFileMaxXLocation = extractedRegisterInfoList.Last().X;						
	
								// Only the last Y is used after this sort, so the order of equal Y
								// values does not matter.
								extractedRegisterInfoList.Sort((a,b) => a.Y.CompareTo(b.Y));
								double dProgramFileMaxYLocation = extractedRegisterInfoList.Last().Y;						
	
	                            double dX = dProgramFileMaxXLocation;
								double dY = dProgramFileMaxYLocation;

								bool	bFunctionBlockFound = false;
								// Each register block copies name, position, size, pin display and
								// comment from the first list entry it matches here. This matching
								// rule (input address for external locations, register and type
								// otherwise) is separate from the IsSameFunctionBlockAs test used
								// by the query.
								for(int iRegEntry = 0; iRegEntry < m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks.Count; iRegEntry++) {
									bFunctionBlockFound = false;
									for(int iFileEntry = 0; iFileEntry < extractedRegisterInfoList.Count; iFileEntry++) {
										bool bIsMatch = false;
										if(extractedRegisterInfoList[iFileEntry].FB is ExternalLocationFunctionBlock &&
											m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry] is ExternalLocationFunctionBlock) {
											XSeriesAddress xsaReg = (m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry] as ExternalLocationFunctionBlock).Input.Address;
											XSeriesAddress xsaFile = (extractedRegisterInfoList[iFileEntry].FB as ExternalLocationFunctionBlock).Input.Address;
											// External location blocks are compared by the
											// transmission-formatted text of their input address
											// instead of by register number.
											if(xsaReg.ThreeTupleAddressFormattedForTransmission() == xsaFile.ThreeTupleAddressFormattedForTransmission()) {
												bIsMatch = true;
											}
										} else {
											if(extractedRegisterInfoList[iFileEntry].Register == m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].Register &&
													extractedRegisterInfoList[iFileEntry].Type == m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].Type) {
													bIsMatch = true;
											}
										}

										if(bIsMatch == true) {
											m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].Name = extractedRegisterInfoList[iFileEntry].Name;
											m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].X = extractedRegisterInfoList[iFileEntry].X;
											m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].Y = extractedRegisterInfoList[iFileEntry].Y;
											m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].Width = extractedRegisterInfoList[iFileEntry].Width;
											m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].ShowPins = extractedRegisterInfoList[iFileEntry].ShowPins;
											m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].Comment = extractedRegisterInfoList[iFileEntry].Comment;
											m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].Height = extractedRegisterInfoList[iFileEntry].Height;
											bFunctionBlockFound = true;
											break;
										}
									}

									// If there is no match in the .xml file, auto locate this function block somewhere on screen
									if(bFunctionBlockFound == false) {
										// The step happens before placing. From (500, 300) the
										// unmatched blocks go to (620, 300), (740, 300) and (860,
										// 300); then, because 860 is past 840, the next goes to
										// (24, 420).
										if(dX > c_dXMaximum) {
											dX = c_dXInitialPosition;
											dY += c_dPosIncrement;
										} else {
											dX += c_dPosIncrement;
										}									

										m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].X = dX;
										m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].Y = dY;
									}
								}
							}

	                        // Prompt outcome: File opens the file version, Registers opens the
	                        // merged register version, and any other result opens nothing and
	                        // keeps the window open.
	                        if (m_bAllowLoadFromFile) {
		                        LoadSelectionWindow	lsw = new LoadSelectionWindow();
		                        lsw.ShowDialog();

		                        if (lsw.LoadSelection == LoadSelectionWindow.eLoadSelection.File) {
			                        // Each opened version is named after the device application's
			                        // description, or Untitled when the description is empty.
			                        progFromFileInDevice.ProgramName = string.IsNullOrEmpty(m_daSelected.Description) ? "Untitled" : m_daSelected.Description;
			                        MainWindow.Window.SetCurrentProgram(progFromFileInDevice, progFromFileInDevice.ProgramName);
		                        } else if (lsw.LoadSelection == LoadSelectionWindow.eLoadSelection.Registers) {
			                        m_progFromRegisters.ProgramName = string.IsNullOrEmpty(m_daSelected.Description) ? "Untitled" : m_daSelected.Description;
			                        MainWindow.Window.SetCurrentProgram(m_progFromRegisters, m_progFromRegisters.ProgramName);
		                        } else {
                                    btnDismiss.Content = "Cancel";
		                            closeWindow = false;
		                       }
	                        } else {
		                        m_progFromRegisters.ProgramName = string.IsNullOrEmpty(m_daSelected.Description) ? "Untitled" : m_daSelected.Description;
		                        MainWindow.Window.SetCurrentProgram(m_progFromRegisters, m_progFromRegisters.ProgramName);
	                        }
                        } else {    // Programs from file and registers were the same
	                        // HasSameConfigurationAs held, so the file version is opened unchanged
	                        // and the register data is not used.
	                        progFromFileInDevice.ProgramName = string.IsNullOrEmpty(m_daSelected.Description) ? "Untitled" : m_daSelected.Description;
	                        MainWindow.Window.SetCurrentProgram(progFromFileInDevice, progFromFileInDevice.ProgramName);
                        }
                    } else {    // Program from file was loaded but program from registers contained no function blocks, loading from registers failed, or both programs match
	                    progFromFileInDevice.ProgramName = string.IsNullOrEmpty(m_daSelected.Description) ? "Untitled" : m_daSelected.Description;
	                    MainWindow.Window.SetCurrentProgram(progFromFileInDevice, progFromFileInDevice.ProgramName);
                    }
                } else if((m_progFromRegisters != null && m_progFromRegisters.ContainsFunctionBlocks()) && bRegistersLoaded != false) {
					// We didn't load from a disk file, but we did load from registers
					m_progFromRegisters.ProgramName = string.IsNullOrEmpty(m_daSelected.Description) ? "Untitled" : m_daSelected.Description;
					MainWindow.Window.SetCurrentProgram(m_progFromRegisters, m_progFromRegisters.ProgramName);
                } else {    // Neither programs were read successfully
                    // Nothing usable was read. The window stays open with the Cancel caption, so
                    // the user can pick another row or leave.
                    btnDismiss.Content = "Cancel";
                    closeWindow = false;
                }

                if (closeWindow) {
					// The description naming is applied again to whichever program is now current,
					// and its file path is built under the default configuration folder. With an
					// empty description, the path ends in \Untitled.
					string	strProgDescription = m_daSelected.Description;
					
					if(string.IsNullOrEmpty(strProgDescription) == true) {
						strProgDescription = "Untitled";
					}

					MainWindow.Window.CurrentProgram.ProgramName = strProgDescription;
					MainWindow.Window.CurrentProgram.ProgramFileFullPath = string.Format(@"{0}\{1}", Program.DefaultConfigurationFilePath, MainWindow.Window.CurrentProgram.ProgramName);
                    MainWindow.Window.UpdateTitleBar();
                    Close();
                } else {
                    // Nothing was opened: the shown tab's program becomes current again.
                    MainWindow.Window.MakeSelectedTabCurrent();
                }
            } else {
                // After an abort, the window closes without opening anything.
                Close();
            }
        }

        /// <summary>
        /// The progress value is not used; each progress event is only a point at which to act on a
        /// pending cancel.
        /// </summary>
        private void ConnectionProgressChanged(uint uiProgress) {
			PerformAbortIfRequired();
        }

		/// <summary>
		/// Turns a pending worker cancellation into a single AbortConnect call on the device. The
		/// flag is set only after AbortConnect returns, so if it throws, the next log line or
		/// progress event tries again. Once the flag is set, later events do nothing.
		/// </summary>
		private void PerformAbortIfRequired() {
			if(m_bgwCommWorker.CancellationPending == true && m_bAbortConnectionIssued == false) {
				try {
					XSeriesComm.Device.AbortConnect();
					m_bAbortConnectionIssued = true;
				} catch(Exception ex) {
					Console.WriteLine("Exception while cancelling connection to device: {0}", ex.ToString());
				}
			}
		}

        private void btnLoad_Click(object sender, RoutedEventArgs e) {
			Load();
        }

        private void listView1_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			Load();
        }

		/// <summary>
		/// Runs only with a selection and an idle worker. Both DoWork handlers are removed and the
		/// load handler is added once, so repeated loads never run two handlers in one pass. The
		/// completion handler was already switched when the table was shown.
		/// </summary>
		private void Load() {
			if(listView1.SelectedItems.Count > 0 && m_bgwCommWorker.IsBusy == false) {
				btnDismiss.Content = "Cancel";
				btnLoad.IsEnabled = false;
				m_bgwCommWorker.DoWork -= new DoWorkEventHandler(DoWork_GetAppTable);
				m_bgwCommWorker.DoWork -= new DoWorkEventHandler(DoWork_LoadApplication);
				m_bgwCommWorker.DoWork += new DoWorkEventHandler(DoWork_LoadApplication);
				// Written on the UI thread before the worker starts, so the worker and the
				// completion handler both read this row.
				m_daSelected = (DeviceApplication)listView1.SelectedItem;
				m_bgwCommWorker.RunWorkerAsync();
			}
		}

        /// <summary>
        /// Requests cancellation if the worker is busy, then sets DialogResult, which closes the
        /// window. The exception handler covers a failure in either step.
        /// </summary>
        private void btnDismiss_Click(object sender, RoutedEventArgs e) {
			// Cancel background worker
			try {
				if(m_bgwCommWorker.IsBusy == true) {			
					Communications.Log("Cancellation pending...");
					m_bgwCommWorker.CancelAsync();
				}

				this.DialogResult = true;
			} catch(Exception ex) {
				Console.WriteLine("Unable to cancel background worker: {0}", ex.ToString());
			}
        }

        /// <summary>
        /// Closing by the title bar also requests cancellation. The worker sees it at its next
        /// CancellationPending check, and the abort is issued at the next log or progress event.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e) {
            // X was clicked, cancel bgw
			if(m_bgwCommWorker.IsBusy == true) {
				m_bgwCommWorker.CancelAsync();
			}
        }

        /// <summary>
        /// Load is enabled only for a single selection while the worker is idle; this handler never
        /// disables the button.
        /// </summary>
        private void listView1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            if (listView1.SelectedItems.Count == 1 && m_bgwCommWorker.IsBusy == false) {
                btnLoad.IsEnabled = true;
            }
        }

        /// <summary>
        /// The position is set before the block is added, so AddFunctionBlock receives it, and the
        /// block keeps the name it already has.
        /// </summary>
        private void AddFunctionBlockFromDevice(Program prog, FunctionBlock fb, double dX, double dY) {
            fb.X = dX;
            fb.Y = dY;
            prog.ComplexFunctionBlock.AddFunctionBlock(prog, fb, NamingStrategy.UseNameGiven);
        }

		/// <summary>
		/// Builds a program from the device's registers in three steps. First it reads internal
		/// variables from the capacity table, then every function block up to the capacity reported
		/// for each kind. Last, it resolves links between pins, adding variable and external
		/// location blocks as needed. Every value is read with its own ReadVarFromDevice poll.
		/// Cancellation is checked only between block kinds, and a cancel returns null.
		/// </summary>
		private Program LoadDeviceConfigurationFromRegisters(int iAppID, int iInstance) {
			Program	progLoaded = new Program();
			
			// Set the instance number. Must do this, otherwise we get weird behavior when loading an application from a device other than the default device.
			if(m_daSelected != null) {
				progLoaded.Instance = m_daSelected.Instance;
			}

			List<InternalVariable>	lstIVs = new List<InternalVariable>();
			try {
                // A null capacity compares false with 0, so no variables are read when
                // LoadCapacityTable leaves it unset.
                short? sCapacity = null;
                List<Communications.HRVariableInfo> variablesInfo = new List<Communications.HRVariableInfo>();
                Communications.HRCapacity.LoadCapacityTable((byte)iAppID, (byte)iInstance, out sCapacity, ref variablesInfo);
                if (sCapacity > 0)
                {
                    // Index k of the current entry in variablesInfo. It selects the element in the
                    // per-entry tables and offsets the value and name arrays.
                    int type = 0;
                    foreach (Communications.HRVariableInfo variableInfo in variablesInfo)
                    {
                        // Entry k reads its name, type byte and persist byte from element k of
                        // arrays 241, 242 and 243.
                        X_Series_Comm.XSeriesAddress xsaNameArray = new X_Series_Comm.XSeriesAddress((byte)iAppID, (byte)iInstance, 241, (ushort)type);
                        X_Series_Comm.XSeriesAddress xsaTypeArray = new X_Series_Comm.XSeriesAddress((byte)iAppID, (byte)iInstance, 242, (ushort)type);
                        X_Series_Comm.XSeriesAddress xsaPersistAddress = new X_Series_Comm.XSeriesAddress((byte)iAppID, (byte)iInstance, 243, (ushort)type);

                        string arrayName = string.Empty;
                        ReadVarFromDevice<string>(xsaNameArray, Var.VariableType.String, ref arrayName);
                        byte varType = 0;
                        ReadVarFromDevice<byte>(xsaTypeArray, Var.VariableType.Byte, ref varType);
                        byte persist = 0;
                        ReadVarFromDevice<byte>(xsaPersistAddress, Var.VariableType.Byte, ref persist);

                        // Each of the entry's Capacity slots reads a name from array 220 + k and a
                        // value from array 200 + k, both at element i. For k = 2, slot 5 is
                        // element 5 of arrays 222 and 202.
                        for (short i = 0; i < variableInfo.Capacity; i++)
                        {
                            X_Series_Comm.XSeriesAddress xsaNameValue = new X_Series_Comm.XSeriesAddress((byte)iAppID, (byte)iInstance, (byte)(220 + type), (ushort)i);
                            X_Series_Comm.XSeriesAddress xsaValue = new X_Series_Comm.XSeriesAddress((byte)iAppID, (byte)iInstance, (byte)(200 + type), (ushort)i);
                            string varNameValue = string.Empty;

                            ReadVarFromDevice<string>(xsaNameValue, Var.VariableType.String, ref varNameValue);

                            InternalVariable iv = new InternalVariable();
                            iv.ArrayName = arrayName;
                            iv.VarType = (InternalVariable.InternalVarType)varType;
                            iv.PersistValue = persist == 0 ? false : true;
                            iv.VarName = varNameValue;
                            iv.IsConstant = false;

                            // Unsigned types are read as signed values and reinterpreted: a short
                            // of -1 becomes 65535 and an int of -1 becomes 4294967295. A type byte
                            // outside these cases leaves Value unset, but the variable is still
                            // added.
                            switch ((InternalVariable.InternalVarType)varType)
                            {
                                case InternalVariable.InternalVarType.Float:
                                    {
                                        float value = 0.0f;
                                        ReadVarFromDevice<float>(xsaValue, Var.VariableType.Float, ref value);
                                        iv.Value = value;
                                    }
                                    break;
                                case InternalVariable.InternalVarType.Int16:
                                    {
                                        short value = 0;
                                        ReadVarFromDevice<short>(xsaValue, Var.VariableType.Short, ref value);
                                        iv.Value = value;
                                    }
                                    break;
                                case InternalVariable.InternalVarType.Uint16:
                                    {
                                        short value = 0;
                                        ReadVarFromDevice<short>(xsaValue, Var.VariableType.Short, ref value);
                                        iv.Value = (ushort)value;       
                                    }
                                    break;
                                case InternalVariable.InternalVarType.Int32:
                                    {
                                        int value = 0;
                                        ReadVarFromDevice<int>(xsaValue, Var.VariableType.Int, ref value);
                                        iv.Value = value;
                                    }
                                    break;
                                case InternalVariable.InternalVarType.Uint32:
                                    {
                                        int value = 0;
                                        ReadVarFromDevice<int>(xsaValue, Var.VariableType.Int, ref value);
                                        iv.Value = (uint)value;
                                    }
                                    break;
                                case InternalVariable.InternalVarType.Byte:
                                    {
                                        byte value = 0;
                                        ReadVarFromDevice<byte>(xsaValue, Var.VariableType.Byte, ref value);
                                        iv.Value = value;
                                    }
                                    break;
                            }

                            lstIVs.Add(iv);
                        }

                        type++;
                    }
                }

                // Variables are added only after all reads, inside the same try, so an exception
                // partway through leaves the program with no internal variables.
                foreach(InternalVariable iv in lstIVs) {
					progLoaded.IVMgr.AddVar(iv);
				}
			} catch(Exception ex) {
				Console.WriteLine("Exception while reading internal variables from registers: {0}", ex.ToString());
			}

			// The capacities give, for each block kind, how many register slots to read.
			// dictCurrentRegister holds the next slot index for each kind, starting at 0.
			Dictionary<Communications.FBCapacityRegister, int> dictCapacities = Communications.GetCapacitiesForApp(iAppID, iInstance);
			Communications.FBCapacityRegister[] arr = (Communications.FBCapacityRegister[])Enum.GetValues(typeof(Communications.FBCapacityRegister));

			Dictionary<Communications.FBCapacityRegister, int>	dictCurrentRegister = new Dictionary<Communications.FBCapacityRegister, int>();
			foreach(Communications.FBCapacityRegister reg in arr) {
				dictCurrentRegister.Add(reg, 0);
			}

			// Layout restarts for each register read; the link pass below continues from wherever
			// block placement stopped.
			m_dX = c_dXInitialPosition;
            m_dY = c_dYInitialPosition;

			foreach(KeyValuePair<Communications.FBCapacityRegister, int> kvp in dictCapacities) {
				if(m_bgwCommWorker.CancellationPending == true) {
					return (null);
				}

                // The post-increment passes the current slot and then advances it, so a Math
                // capacity of 3 reads slots 0, 1 and 2.
                while (kvp.Value > dictCurrentRegister[kvp.Key]) {
                    Communications.Log(String.Format("Reading {0} block from device", kvp.Key.Description()));
                    switch (kvp.Key) {
                        case Communications.FBCapacityRegister.Array:
                            ArrayFunctionBlock arrFB = new ArrayFunctionBlock();
                            ReadNonPeriodicRegistersFromDevice(iAppID, iInstance, dictCurrentRegister[kvp.Key]++, arrFB);
    
                            AddFunctionBlockFromDevice(progLoaded, arrFB, m_dX, m_dY);
                            break;

                        case Communications.FBCapacityRegister.Bit:
                            BitFunctionBlock bitFB = new BitFunctionBlock();
                            ReadNonPeriodicRegistersFromDevice(iAppID, iInstance, dictCurrentRegister[kvp.Key]++, bitFB);

                            AddFunctionBlockFromDevice(progLoaded, bitFB, m_dX, m_dY);
                            break;

                        case Communications.FBCapacityRegister.Compare:
                            CompareFunctionBlock cmpFB = new CompareFunctionBlock();
                            ReadNonPeriodicRegistersFromDevice(iAppID, iInstance, dictCurrentRegister[kvp.Key]++, cmpFB);

                            AddFunctionBlockFromDevice(progLoaded, cmpFB, m_dX, m_dY);
                            break;

                        case Communications.FBCapacityRegister.Lag:
                            LagFunctionBlock lagFB = new LagFunctionBlock();
                            ReadNonPeriodicRegistersFromDevice(iAppID, iInstance, dictCurrentRegister[kvp.Key]++, lagFB);

                            AddFunctionBlockFromDevice(progLoaded, lagFB, m_dX, m_dY);
                            break;

                        case Communications.FBCapacityRegister.Lead:
                            LeadFunctionBlock leadFB = new LeadFunctionBlock();
                            ReadNonPeriodicRegistersFromDevice(iAppID, iInstance, dictCurrentRegister[kvp.Key]++, leadFB);

                            AddFunctionBlockFromDevice(progLoaded, leadFB, m_dX, m_dY);
                            break;

                        case Communications.FBCapacityRegister.Limit:
                            LimitFunctionBlock limFB = new LimitFunctionBlock();
                            ReadNonPeriodicRegistersFromDevice(iAppID, iInstance, dictCurrentRegister[kvp.Key]++, limFB);

                            AddFunctionBlockFromDevice(progLoaded, limFB, m_dX, m_dY);
                            break;

                        case Communications.FBCapacityRegister.Math:
                            MathFunctionBlock mathFB = new MathFunctionBlock();
                            ReadNonPeriodicRegistersFromDevice(iAppID, iInstance, dictCurrentRegister[kvp.Key]++, mathFB);

                            AddFunctionBlockFromDevice(progLoaded, mathFB, m_dX, m_dY);
                            break;

                        case Communications.FBCapacityRegister.Periodic:
                            PeriodicFunctionBlock perFB = new PeriodicFunctionBlock();
                            // Periodic blocks use their own reader, which skips the record array
                            // that the block's mode leaves unused.
                            ReadPeriodicRegistersFromDevice(iAppID, iInstance, dictCurrentRegister[kvp.Key]++, perFB);

                            AddFunctionBlockFromDevice(progLoaded, perFB, m_dX, m_dY);
                            break;

                        case Communications.FBCapacityRegister.Pulse:
                            PulseFunctionBlock pulseFB = new PulseFunctionBlock();
                            ReadNonPeriodicRegistersFromDevice(iAppID, iInstance, dictCurrentRegister[kvp.Key]++, pulseFB);

                            AddFunctionBlockFromDevice(progLoaded, pulseFB, m_dX, m_dY);
                            break;

                        case Communications.FBCapacityRegister.Queue:
                            QueueFunctionBlock queueFB = new QueueFunctionBlock();
                            ReadNonPeriodicRegistersFromDevice(iAppID, iInstance, dictCurrentRegister[kvp.Key]++, queueFB);

                            AddFunctionBlockFromDevice(progLoaded, queueFB, m_dX, m_dY);
                            break;

                        case Communications.FBCapacityRegister.Ramp:
                            RampFunctionBlock rampFB = new RampFunctionBlock();
                            ReadNonPeriodicRegistersFromDevice(iAppID, iInstance, dictCurrentRegister[kvp.Key]++, rampFB);

                            AddFunctionBlockFromDevice(progLoaded, rampFB, m_dX, m_dY);
                            break;

                        case Communications.FBCapacityRegister.Scale:
                            ScaleFunctionBlock scaleFB = new ScaleFunctionBlock();
                            ReadNonPeriodicRegistersFromDevice(iAppID, iInstance, dictCurrentRegister[kvp.Key]++, scaleFB);

                            AddFunctionBlockFromDevice(progLoaded, scaleFB, m_dX, m_dY);
                            break;

                        case Communications.FBCapacityRegister.Select:
                            SelectFunctionBlock selFB = new SelectFunctionBlock();
                            ReadNonPeriodicRegistersFromDevice(iAppID, iInstance, dictCurrentRegister[kvp.Key]++, selFB);

                            AddFunctionBlockFromDevice(progLoaded, selFB, m_dX, m_dY);
                            break;
                    }

                    // Advances the grid after every block, whatever its kind.
                    if(m_dX > c_dXMaximum) {
                        m_dX = c_dXInitialPosition;
                        m_dY += c_dPosIncrement;
                    } else {
                        m_dX += c_dPosIncrement;
                    }
				}
			}

			// Set again after the blocks are added, so link resolution compares addresses against
			// this instance.
			progLoaded.Instance = iInstance;

			// Runs after all blocks exist, so pin assignments read from the device can be matched
			// to their addresses.
			ResolveFunctionBlockLocations(progLoaded, iAppID);

			Communications.Log("Finished reading Operations app block registers.");
			return (progLoaded);
		}

		/// <summary>
		/// Turns each child input pin's and periodic output pin's stored address text into a real
		/// Assignment. For each address it first creates, at most once, a variable block for an
		/// internal variable of this app instance or an external location block for an address
		/// outside it. It then looks the address up among the program's own addresses and, failing
		/// that, among the outputs of the blocks just created. Both loops share
		/// lstExternalInputAddresses, so no address gets two created blocks.
		/// </summary>
		protected void ResolveFunctionBlockLocations(Program prog, int iAppID) {
			Dictionary<XSeriesAddress, Pin>	dictAddresses = prog.GetDeviceAddressLookup();
			Dictionary<XSeriesAddress, Pin>	dictLinkAddresses = new Dictionary<XSeriesAddress, Pin>();

            List<XSeriesAddress> lstExternalInputAddresses = new List<XSeriesAddress>();

			// Check the var assignment of each pin and see if we have a struct loaded for it.
			// If so, assign it. If not, we might need to create another block.
			foreach(Pin pin in prog.ComplexFunctionBlock.GetAvailableChildInputs()) {
				Pin	pinAssignment = pin;
				XSeriesAddress	xsaAssignment = new XSeriesAddress(0, 0, 0, 0);
				// The address text read from the device into AssignmentOLD is parsed back into an
				// address.
				xsaAssignment.FromString(pinAssignment.AssignmentOLD);
				
				VariableFunctionBlock	vfb = AddVariableFunctionBlockToUIIfRequired(prog, xsaAssignment, iAppID, ref lstExternalInputAddresses);
				if(vfb != null) {
					// Maps the address to the new block's output so the lookup below can assign
					// it.
					dictLinkAddresses.Add(xsaAssignment, vfb.Output);
				} else {
					ExternalLocationFunctionBlock elfb = AddExternalLocationToUIIfRequired(prog, xsaAssignment, iAppID, ref lstExternalInputAddresses);
					if(elfb != null) {
						dictLinkAddresses.Add(xsaAssignment, elfb.Output);
					}
				}

				if(xsaAssignment != null) {
					// Check our dictionary for a matching internal address
					if(dictAddresses.ContainsKey(xsaAssignment) == true && dictAddresses[xsaAssignment] != null) {
						pinAssignment.Assignment = dictAddresses[xsaAssignment];
					} else {	// Found an external loc, but the internal location might have been added via our algorithm above if needed. Check the other dictionary
						if(dictLinkAddresses.ContainsKey(xsaAssignment) == true) {
							pinAssignment.Assignment = dictLinkAddresses[xsaAssignment];
						}
					}
				} else if((String.IsNullOrEmpty(pinAssignment.AssignmentOLD) == false) && (pinAssignment.AssignmentOLD != "0.0.0.0")) {
					// Check for constant values here. Get to a deprecated location by converting the AssignmentOLD to a xsa				
				    XSeriesAddress xsaConstant = new XSeriesAddress();
                    xsaConstant.FromString(pinAssignment.AssignmentOLD);
                    if (dictAddresses.ContainsKey(xsaConstant) == true && dictAddresses[xsaConstant] != null)
                    {
                        pinAssignment.Assignment = dictAddresses[xsaConstant];
                    }
                    else
                    {
                        // Do nothing: straggling constants and locations we don't know about are expected here.
                    }
				}
			}

			// Do the same thing as above for periodic output locations
			foreach(Pin pin in prog.ComplexFunctionBlock.GetAvailableChildPeriodicOutputs()) {
				Pin	pinAssignment = pin;
				// Periodic outputs get their address through GetAddressOfItemOLD instead of
				// parsing the text.
				XSeriesAddress	xsaAssignment = prog.GetAddressOfItemOLD(prog.ComplexFunctionBlock, pinAssignment.AssignmentOLD);

				VariableFunctionBlock	vfb = AddVariableFunctionBlockToUIIfRequired(prog, xsaAssignment, iAppID, ref lstExternalInputAddresses);
				if(vfb != null) {
					dictLinkAddresses.Add(xsaAssignment, vfb.Output);
				} else {	// Must be an external
					ExternalLocationFunctionBlock elfb = AddExternalLocationToUIIfRequired(prog, xsaAssignment, iAppID, ref lstExternalInputAddresses);
					if(elfb != null) {
						// Prevents a second Add for an address that is already in
						// dictLinkAddresses.
						if(dictLinkAddresses.ContainsKey(xsaAssignment) == false) {
							dictLinkAddresses.Add(xsaAssignment, elfb.Output);
						}
					}
				}

				if(xsaAssignment != null) {
					// Check our dictionary for a matching internal address
					if(dictAddresses.ContainsKey(xsaAssignment) == true && dictAddresses[xsaAssignment] != null) {
						pinAssignment.Assignment = dictAddresses[xsaAssignment];
					} else {	// Found an external loc, but the internal location might have been added via our algorithm above if needed. Check the other dictionary
						if(dictLinkAddresses.ContainsKey(xsaAssignment) == true) {
							pinAssignment.Assignment = dictLinkAddresses[xsaAssignment];
						}
					}
				} else if((pinAssignment.AssignmentOLD != null) && (pinAssignment.AssignmentOLD != "0.0.0.0")) {
					// Check for constant values here. Get to a deprecated location by converting the AssignmentOLD to a xsa				
				    XSeriesAddress xsaConstant = new XSeriesAddress();
                    xsaConstant.FromString(pinAssignment.AssignmentOLD);
                    if (dictAddresses.ContainsKey(xsaConstant) == true && dictAddresses[xsaConstant] != null)
                    {
                        pinAssignment.Assignment = dictAddresses[xsaConstant];
                    }
                    else
                    {
                        // Straggling constant or location we don't know about. Don't err out.
                    }
				}
			}
		}

		/// <summary>
		/// Returns a new variable block only for a non-empty address in this app and instance whose
		/// array is 200 or above, and only the first time that address is seen; otherwise it
		/// returns null. The block takes the internal variable IVMgr computes for the address, when
		/// there is one. It is placed at the running grid position, which then advances.
		/// </summary>
		protected VariableFunctionBlock AddVariableFunctionBlockToUIIfRequired(Program prog, XSeriesAddress xsa, int iAppID, ref List<XSeriesAddress> lstExternalInputAddresses) {
			XSeriesAddress	xsaEmpty = new XSeriesAddress();

			if(xsa != null && xsa.Equals(xsaEmpty) == false) { 
				// Example: with app ID 5 and instance 1, an address with AppID 5, Instance 1 and
				// Array 203 qualifies, while Array 12, or AppID 6, does not.
				bool bIsInternalToAppInstance = xsa.AppID == (byte)iAppID && xsa.Instance == (byte)prog.Instance;
				bool bIsInternalVariable = bIsInternalToAppInstance && (xsa.Array >= 200);
				if(bIsInternalVariable) {	// Found a link local to this app instance. Might need to create a variable block
					if(lstExternalInputAddresses.Contains(xsa) == false) {
						VariableFunctionBlock	fb = new VariableFunctionBlock();
						InternalVariable		iv = prog.IVMgr.ComputeVarEntryFromValueXSA(xsa);
						if(iv != null) {
							fb.Variable = iv;
						}
						AddFunctionBlockFromDevice(prog, fb, this.m_dX, this.m_dY);

						lstExternalInputAddresses.Add(xsa);

                        if (m_dX > c_dXMaximum) {
                            m_dX = c_dXInitialPosition;
                            m_dY += c_dPosIncrement;
                        } else {
                            m_dX += c_dPosIncrement;
                        }
						return (fb);
					}
				}
			}

			return (null);
		}

		/// <summary>
		/// Returns a new external location block for a non-empty, not yet seen address that lies
		/// outside this app instance or is an internal variable here; otherwise it returns null.
		/// The block is named after the address and uses it for both input and output, so the
		/// layout merge can later match it by input address.
		/// </summary>
		protected ExternalLocationFunctionBlock AddExternalLocationToUIIfRequired(Program prog, XSeriesAddress xsa, int iAppID, ref List<XSeriesAddress> lstExternalInputAddresses) {
			XSeriesAddress	xsaEmpty = new XSeriesAddress();

			if(xsa != null && xsa.Equals(xsaEmpty) == false) { 
				bool bIsInternalToAppInstance = xsa.AppID == (byte)iAppID && xsa.Instance == (byte)prog.Instance;
				bool bIsInternalVariable = bIsInternalToAppInstance && (xsa.Array >= 200);
				if(bIsInternalToAppInstance == false || bIsInternalVariable) {	// Found an external link, or a variable local to this app instance. Might need to create an external location block
					if(lstExternalInputAddresses.Contains(xsa) == false) {
						ExternalLocationFunctionBlock	fb = new ExternalLocationFunctionBlock();
						fb.Name = xsa.ToStringNullSafe();
						fb.Output.Address = xsa;
						fb.Input.Address = xsa;
						AddFunctionBlockFromDevice(prog, fb, this.m_dX, this.m_dY);

						lstExternalInputAddresses.Add(xsa);

                        if (m_dX > c_dXMaximum) {
                            m_dX = c_dXInitialPosition;
                            m_dY += c_dPosIncrement;                            
                        } else {
                            m_dX += c_dPosIncrement;
                        }										
						return (fb);
					}
				}
			}

			return (null);
		}

		/// <summary>
		/// Fills a block's properties from the device by reflection. Each public property with an
		/// ArrayAssignmentAttribute is read from the address formed by app, instance, the
		/// attribute's Location as the array and the block slot as the element. The property type
		/// picks the device variable type, and TimeSpan values are read as an int of seconds. Pin
		/// properties get their owner, kind and label, and the address read for them is stored as
		/// text in AssignmentOLD for ResolveFunctionBlockLocations, with Assignment cleared.
		/// </summary>
		protected void ReadNonPeriodicRegistersFromDevice(int iAppID, int iInstance, int iRegister, FunctionBlock fb) {
            var elements = fb.GetType().GetProperties()
                .Select(props => new { 
                        props, 
                        array = (ArrayAssignmentAttribute)Attribute.GetCustomAttribute(props, typeof(ArrayAssignmentAttribute)) })
                .Where(a => a.array != null)
                .Select(a => new {ArrayNumber = a.array.Location, PropInfo = a.props});

            Var.VariableType variableType = Var.VariableType.Byte;

            Type propType;
            // One address object is reused; only its Array changes per property, and the slot
            // stays fixed as the element.
            XSeriesAddress xsa = new XSeriesAddress((byte)iAppID, (byte)iInstance, 0, (ushort)iRegister);
            foreach (var element in elements) {
                propType = element.PropInfo.PropertyType;
                xsa.Array = (byte)element.ArrayNumber;

                if (element.PropInfo.PropertyType == typeof(float)) {
                    variableType = Var.VariableType.Float;
                    float	fVal = 0.0f;

                    ReadVarFromDevice<float>(xsa, variableType, ref fVal);

                    element.PropInfo.SetValue(fb, fVal, null);
                    
                } else if (element.PropInfo.PropertyType == typeof(int)) {
                    variableType = Var.VariableType.Int;
                    int iValue = 0;

                    ReadVarFromDevice<int>(xsa, variableType, ref iValue);

                    element.PropInfo.SetValue(fb, iValue, null);

                } else if (element.PropInfo.PropertyType == typeof(short)) {
                    variableType = Var.VariableType.Short;
					short sValue = 0;

					ReadVarFromDevice<short>(xsa, variableType, ref sValue);

					element.PropInfo.SetValue(fb, sValue, null);
                    
                } else if (element.PropInfo.PropertyType == typeof(byte)) {
                    variableType = Var.VariableType.Byte;
                    byte bValue = 0;

                    ReadVarFromDevice<byte>(xsa, variableType, ref bValue);

                    element.PropInfo.SetValue(fb, bValue, null);

                } else if (element.PropInfo.PropertyType == typeof(string)) {
                    variableType = Var.VariableType.String;
					string strValue = String.Empty;

					ReadVarFromDevice<string>(xsa, variableType, ref strValue);

					element.PropInfo.SetValue(fb, strValue, null);
                    
                } else if (element.PropInfo.PropertyType == typeof(XSeriesAddress)) {
                    variableType = Var.VariableType.ThreeTupleAddress;
					XSeriesAddress	xsaValue = new XSeriesAddress();
                    
                    ReadVarFromDevice<XSeriesAddress>(xsa, variableType, ref xsaValue);

					element.PropInfo.SetValue(fb, xsaValue, null);
                    
                } else if (element.PropInfo.PropertyType == typeof(Pin)) {
                    // Input pins become value consumers and periodic output pins become reference
                    // consumers; other pins keep their type but are still read.
                    Pin pin = (Pin)element.PropInfo.GetValue(fb, null);
						
						if(pin != null) {
							if(pin.IsInputPin() == true) {
								pin.FunctionBlock = fb;
								pin.PinType = PinType.ValueConsumer;
								pin.Label = element.PropInfo.Name;
							} else if(pin.IsPeriodicOutputPin()) {
								pin.FunctionBlock = fb;
								pin.PinType = PinType.ReferenceConsumer;
								pin.Label = element.PropInfo.Name;
							}
							
                            variableType = Var.VariableType.ThreeTupleAddress;
                            propType = typeof(XSeriesAddress);
                            XSeriesAddress xsaPinValue = new XSeriesAddress();
                            ReadVarFromDevice<XSeriesAddress>(xsa, variableType, ref xsaPinValue);
                            // The pin's own address is the location just read, not the address
                            // read from it.
                            xsa.CopyTo(pin.Address);
							pin.AssignmentOLD = xsaPinValue.ToStringNullSafe();
                            pin.Assignment = null;

							if(pin.AssignmentOLD != "0.0.0.0") {
								element.PropInfo.SetValue(fb, pin, null);
							}
						}
					} else if (element.PropInfo.PropertyType.IsEnum == true) {
                        Enum enm = (Enum)element.PropInfo.GetValue(fb, null);

                        variableType = Var.VariableType.Byte;
                        byte bValue = 0;
                        ReadVarFromDevice<byte>(xsa, variableType, ref bValue);
                     
                        object objEnum = s_assembly.CreateInstance(element.PropInfo.PropertyType.Name);
                        objEnum = (byte)bValue;
         
					    element.PropInfo.SetValue(fb, objEnum, null);                                                                    
				} else if (element.PropInfo.PropertyType == typeof(TimeSpan)) {
					variableType = Var.VariableType.Int;
                    propType = typeof(int);
                    
                    int iValue = 0;
                    ReadVarFromDevice<int>(xsa, variableType, ref iValue);

                    // Seconds: a read value of 90 gives 00:01:30.
                    TimeSpan tsValue = new TimeSpan(0, 0, iValue);
                    element.PropInfo.SetValue(fb, tsValue, null);

				} else if (element.PropInfo.PropertyType == typeof(double)) {
					variableType = Var.VariableType.Float;
					propType = typeof(float);
                    
					float fValue = 0;
					ReadVarFromDevice<float>(xsa, variableType, ref fValue);
                    
					element.PropInfo.SetValue(fb, fValue, null);
				} else {
					Communications.Log(string.Format("  *Unknown Type* encountered. Value for {0} not downloaded from device.", xsa.ToStringNullSafe()));
				}
			}
		}

		/// <summary>
		/// Works like ReadNonPeriodicRegistersFromDevice, except that array 1 is read first. Once
		/// its enum value has set the block's mode, one whole record array is skipped: 2 for a
		/// triggered block, 0 otherwise. Pins and time values in the skipped array keep their
		/// default values instead of device reads.
		/// </summary>
		protected void ReadPeriodicRegistersFromDevice(int iAppID, int iInstance, int iRegister, PeriodicFunctionBlock fb) {
            var elements = fb.GetType().GetProperties()
                .Select(props => new { 
                        props, 
                        array = (ArrayAssignmentAttribute)Attribute.GetCustomAttribute(props, typeof(ArrayAssignmentAttribute)) })
                .Where(a => a.array != null)
                .Select(a => new {ArrayNumber = a.array.Location, PropInfo = a.props});

			// Read array 1 first, then all other arrays
			var sortedItems = elements.OrderBy(s => s.ArrayNumber != 1);
			// -1 matches no array, so nothing is skipped until array 1 has been read.
			int iSkipEntirePeriodicRecordArray = -1;

            Var.VariableType variableType = Var.VariableType.Byte;
            
            Type propType;
            XSeriesAddress xsa = new XSeriesAddress((byte)iAppID, (byte)iInstance, 0, (ushort)iRegister);
			foreach(var element in sortedItems) {
                propType = element.PropInfo.PropertyType;
                xsa.Array = (byte)element.ArrayNumber;

                if (element.PropInfo.PropertyType == typeof(float)) {
                    variableType = Var.VariableType.Float;
                    float	fVal = 0.0f;

                    ReadVarFromDevice<float>(xsa, variableType, ref fVal);

                    element.PropInfo.SetValue(fb, fVal, null);

                } else if (element.PropInfo.PropertyType == typeof(int)) {
                    variableType = Var.VariableType.Int;
                    int iValue = 0;

                    ReadVarFromDevice<int>(xsa, variableType, ref iValue);

                    element.PropInfo.SetValue(fb, iValue, null);

                } else if (element.PropInfo.PropertyType == typeof(short)) {
                    variableType = Var.VariableType.Short;
					short sValue = 0;

					ReadVarFromDevice<short>(xsa, variableType, ref sValue);

					element.PropInfo.SetValue(fb, sValue, null);

                } else if (element.PropInfo.PropertyType == typeof(byte)) {
                    variableType = Var.VariableType.Byte;
                    byte bValue = 0;

                    ReadVarFromDevice<byte>(xsa, variableType, ref bValue);

                    element.PropInfo.SetValue(fb, bValue, null);

                } else if (element.PropInfo.PropertyType == typeof(string)) {
                    variableType = Var.VariableType.String;
					string strValue = String.Empty;

					ReadVarFromDevice<string>(xsa, variableType, ref strValue);

					element.PropInfo.SetValue(fb, strValue, null);

                } else if (element.PropInfo.PropertyType == typeof(XSeriesAddress)) {
                    variableType = Var.VariableType.ThreeTupleAddress;
					XSeriesAddress	xsaValue = new XSeriesAddress();
                    
                    ReadVarFromDevice<XSeriesAddress>(xsa, variableType, ref xsaValue);

					element.PropInfo.SetValue(fb, xsaValue, null);

                } else if (element.PropInfo.PropertyType == typeof(Pin)) {
                    Pin pin = (Pin)element.PropInfo.GetValue(fb, null);
						
						if(pin != null) {
							
							bool bIsInputPin = pin.IsInputPin();
							bool bIsPOP = pin.IsPeriodicOutputPin();

							if(bIsInputPin == true) {
								pin.FunctionBlock = fb;
								pin.PinType = PinType.ValueConsumer;
								pin.Label = element.PropInfo.Name;
							} else if(bIsPOP == true) {
								pin.FunctionBlock = fb;
								pin.PinType = PinType.ReferenceConsumer;
								pin.Label = element.PropInfo.Name;
							}

                            variableType = Var.VariableType.ThreeTupleAddress;
                            propType = typeof(XSeriesAddress);
                            XSeriesAddress xsaPinValue = new XSeriesAddress();

                            // Don't read pins if we're skipping this array
							if((bIsInputPin == true || bIsPOP == true) && iSkipEntirePeriodicRecordArray != xsa.Array) {
								ReadVarFromDevice<XSeriesAddress>(xsa, variableType, ref xsaPinValue);
							}

							xsa.CopyTo(pin.Address);
							pin.AssignmentOLD = xsaPinValue.ToStringNullSafe();
                            pin.Assignment = null;
							
							if(pin.AssignmentOLD != "0.0.0.0") {
								element.PropInfo.SetValue(fb, pin, null);
							}
						}
					} else if (element.PropInfo.PropertyType.IsEnum == true) {
                        Enum enm = (Enum)element.PropInfo.GetValue(fb, null);

                        variableType = Var.VariableType.Byte;
                        byte bValue = 0;
                        ReadVarFromDevice<byte>(xsa, variableType, ref bValue);

                        object objEnum = s_assembly.CreateInstance(element.PropInfo.PropertyType.Name);
                        objEnum = (byte)bValue;

                        element.PropInfo.SetValue(fb, objEnum, null);

						// The mode is taken from fb.PFBType after the enum property of array 1 has
						// been set.
						if(xsa.Array == 1) {
							if(fb.PFBType == PeriodicFunctionBlock.PeriodicType.Triggered) {
								iSkipEntirePeriodicRecordArray = 2;
							} else {
								iSkipEntirePeriodicRecordArray = 0;
							}
						}
				} else if (element.PropInfo.PropertyType == typeof(TimeSpan)) {
					variableType = Var.VariableType.Int;
                    propType = typeof(int);
					int iValue = 0;

					// Skip reading the time register if this array is being skipped
					if(iSkipEntirePeriodicRecordArray != xsa.Array) {
						ReadVarFromDevice<int>(xsa, variableType, ref iValue);
					}
                    
                    TimeSpan tsValue = new TimeSpan(0, 0, iValue);
                    element.PropInfo.SetValue(fb, tsValue, null);

				} else if (element.PropInfo.PropertyType == typeof(double)) {
					variableType = Var.VariableType.Float;
					propType = typeof(float);

					float fValue = 0;
					ReadVarFromDevice<float>(xsa, variableType, ref fValue);

					element.PropInfo.SetValue(fb, fValue, null);
				} else {
					Communications.Log(string.Format("  *Unknown Type* encountered. Value for {0} not downloaded from device.", xsa.ToStringNullSafe()));
				}
			}
		}

		/// <summary>
		/// Reads one value with a full round trip: clear the device's polled set, add just this
		/// address, poll, then read. Calls must not interleave, because each one replaces the
		/// shared variable list on the device object. The value is also logged, which lets a
		/// pending cancel trigger the abort.
		/// </summary>
		public void ReadVarFromDevice<T>(XSeriesAddress xsa, Var.VariableType varType, ref T tValue) {
			XSeriesComm.Device.RemoveAllVariables();
			XSeriesComm.Device.AddVariables(xsa, 1, varType);
			XSeriesComm.Device.Poll();
			XSeriesComm.Device.ReadVariable<T>(xsa, ref tValue);

			Communications.Log(string.Format("  {0}:{1}", xsa.ToStringNullSafe(), tValue.ToStringNullSafe()));
		}

        /// <summary>
        /// Focusing a text box inside a row selects that row, so Load acts on the row being edited.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e) {
            System.Windows.Controls.TextBox textBox = (System.Windows.Controls.TextBox)e.Source;

            listView1.SelectedItem = textBox.DataContext;
        }

        /// <summary>
        /// Performs the same layout merge as the completion handler, but matches file and register
        /// blocks only by register and type, with no special case for external locations. It needs
        /// at least one match, because Last throws on an empty list.
        /// </summary>
        private void TestAutoLayout1(Program progFromFileInDevice, ComplexFunctionBlock cfbFromFile) {

            var extractedRegisterInfoQuery =
                (from regItem in m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks
                    from fileItem in progFromFileInDevice.ComplexFunctionBlock.FunctionBlocks
                    where regItem.Register == fileItem.Register && regItem.Type == fileItem.Type
                    orderby fileItem.X
                    select new { fileItem.Register, fileItem.Type, fileItem.Name, fileItem.X, fileItem.Y, fileItem.Width, fileItem.ShowPins, fileItem.Comment, fileItem.Height });

            var extractedRegisterInfoList = extractedRegisterInfoQuery.ToList();

            double	dProgramFileMaxXLocation = extractedRegisterInfoList.Last().X;

            extractedRegisterInfoList.Sort((a, b) => a.Y.CompareTo(b.Y));
            double dProgramFileMaxYLocation = extractedRegisterInfoList.Last().Y;

            double dX = dProgramFileMaxXLocation;
            double dY = dProgramFileMaxYLocation;

            bool bFunctionBlockFound = false;
            for (int iRegEntry = 0; iRegEntry < this.m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks.Count; iRegEntry++) {
                bFunctionBlockFound = false;
                for (int iFileEntry = 0; iFileEntry < extractedRegisterInfoList.Count; iFileEntry++) {
                    if (extractedRegisterInfoList[iFileEntry].Register == this.m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].Register &&
                            extractedRegisterInfoList[iFileEntry].Type == this.m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].Type) {
                        this.m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].Name = extractedRegisterInfoList[iFileEntry].Name;
                        this.m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].X = extractedRegisterInfoList[iFileEntry].X;
                        this.m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].Y = extractedRegisterInfoList[iFileEntry].Y;
                        this.m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].Width = extractedRegisterInfoList[iFileEntry].Width;
                        this.m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].ShowPins = extractedRegisterInfoList[iFileEntry].ShowPins;
                        this.m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].Comment = extractedRegisterInfoList[iFileEntry].Comment;
                        this.m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].Height = extractedRegisterInfoList[iFileEntry].Height;

                        bFunctionBlockFound = true;
                        break;
                    }
                }

                // If there is no match in the .xml file, auto locate this function block somewhere on screen
                if (bFunctionBlockFound == false) {
                    if (dX > c_dXMaximum) {
                        dX = c_dXInitialPosition;
                        dY += c_dPosIncrement;
                    } else {
                        dX += c_dPosIncrement;
                    }

                    this.m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].X = dX;
                    this.m_progFromRegisters.ComplexFunctionBlock.FunctionBlocks[iRegEntry].Y = dY;
                }
            }
        }
	}
}
