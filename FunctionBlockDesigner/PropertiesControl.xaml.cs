using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FunctionBlockDesigner.Extensions;
using X_Series_Comm;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Interaction logic for PropertiesControl.xaml
    /// The property editor of the selected block: one row for each property carrying
    /// FBConfigurableProperty, in SortOrder, labelled by its Description, as
    /// FBPropertySummaryWindow lists them read-only. Name and the input pins go in the upper grid,
    /// the rest in the lower one.
    /// </summary>
    public partial class PropertiesControl : UserControl
    {
        #region Delegates and Events

        public delegate void PropertyUpdatedDelegate(object objUpdated);
        public delegate void InputPinUpdatedDelegate(object objTarget);
        public delegate void OutputPinUpdatedDelegate(object objTarget);

        /// <summary>
        /// Raised with the block after one of its properties has been changed.
        /// </summary>
        public event PropertyUpdatedDelegate PropertyUpdated;

        /// <summary>
        /// Raised with the input pin whose Assignment has been changed.
        /// </summary>
        public event InputPinUpdatedDelegate InputPinUpdated;

        /// <summary>
        /// Raised with the periodic output pin whose Assignment has been changed.
        /// </summary>
        public event OutputPinUpdatedDelegate OutputPinUpdated;

        #endregion Delegates and Events

        #region Protected Members

        /// <summary>
        /// What one editor edits. It is kept in the editor's Tag, so an editor that is left after
        /// the target has changed still writes to its own block.
        /// </summary>
        protected class PropertyEditorItem
        {
            public FunctionBlock Block;
            public PropertyInfo PropInfo;
            public FBConfigurablePropertyAttribute Attribute;
        }

        protected FunctionBlock m_fbTarget = null;

        /// <summary>
        /// The text editors of the current target. Their text is committed on Enter, when they lose
        /// the focus, and by ValidateSettings.
        /// </summary>
        protected List<TextBox> m_lstTextEditors = new List<TextBox>();

        /// <summary>
        /// The alias category last chosen for the external location being edited. It only picks
        /// the parameters offered, so it is kept here while the target stays the same.
        /// </summary>
        protected string m_strAliasCategory = null;

        #endregion Protected Members

        public PropertiesControl()
        {
            InitializeComponent();
        }

        #region Public Members

        /// <summary>
        /// The block being edited; null leaves the editor empty.
        /// </summary>
        public FunctionBlock Target
        {
            get { return m_fbTarget; }
            set
            {
                if (value != m_fbTarget)
                {
                    m_strAliasCategory = null;
                }
                m_fbTarget = value;
                ReTarget();
            }
        }

        /// <summary>
        /// Rebuilds the editors for the same target, so they show its current values.
        /// </summary>
        public void ReTarget()
        {
            m_lstTextEditors.Clear();
            this.gridInputs.Children.Clear();
            this.gridInputs.RowDefinitions.Clear();
            this.gridProps.Children.Clear();
            this.gridProps.RowDefinitions.Clear();

            if (m_fbTarget != null)
            {
                ConfigureFBProperties(m_fbTarget);
            }
        }

        /// <summary>
        /// Commits the values typed but not yet committed. The first one that is not valid is
        /// reported and gets the focus, and false is returned.
        /// </summary>
        public bool ValidateSettings()
        {
            // A copy is walked, since a handler of PropertyUpdated may rebuild the editors.
            foreach (TextBox txt in m_lstTextEditors.ToList())
            {
                string strError;
                if (!CommitTextEditor(txt, out strError))
                {
                    MessageBox.Show(strError, "EZ Block Builder", MessageBoxButton.OK, MessageBoxImage.Error);
                    txt.Focus();
                    return false;
                }
            }
            return true;
        }

        #endregion Public Members

        #region Building the Editors

        protected void ConfigureFBProperties(FunctionBlock fbSelected)
        {
            int iInputsRowNumber = 0;
            int iPropsRowNumber = 0;

            var propsList = from props in fbSelected.GetType().GetProperties()
                            let att = (FBConfigurablePropertyAttribute)Attribute.GetCustomAttribute(props, typeof(FBConfigurablePropertyAttribute))
                            where att != null
                            orderby att.SortOrder
                            select new
                            {
                                AttName = string.IsNullOrEmpty(att.Description) ? props.Name : att.Description
                                , Att = att
                                , IsExternal = Attribute.IsDefined(props, typeof(ExternalAssignmentAttribute))
                                , PropInfo = props
                            };

            foreach (var element in propsList)
            {
                // The comment of a text box or connector is not listed, as in the summary window.
                if (element.AttName == "Comment" && (fbSelected is TextBoxBlock || fbSelected is Connector))
                {
                    continue;
                }

                PropertyEditorItem item = new PropertyEditorItem();
                item.Block = fbSelected;
                item.PropInfo = element.PropInfo;
                item.Attribute = element.Att;

                if (element.PropInfo.PropertyType == typeof(Pin))
                {
                    // Input pins go in the upper grid and periodic output pins in the lower one.
                    // Pins of any other kind are not listed.
                    Pin pin = (Pin)element.PropInfo.GetValue(fbSelected, null);
                    if (pin != null && pin.IsInputPin())
                    {
                        InputPropertyControl ipc = new InputPropertyControl();
                        ConfigurePinAssignment(ipc.cboInput, pin, element.IsExternal);
                        AddRowToGrid(ipc, element.AttName, this.gridInputs, ref iInputsRowNumber);
                    }
                    else if (pin != null && pin.IsPeriodicOutputPin())
                    {
                        OutputPropertyControl opc = new OutputPropertyControl();
                        ConfigurePinAssignment(opc.cboOutput, pin, element.IsExternal);
                        AddRowToGrid(opc, element.AttName, this.gridProps, ref iPropsRowNumber);
                    }
                }
                else if (element.AttName == "Name")
                {
                    AddRowToGrid(CreateEditor(item), element.AttName, this.gridInputs, ref iInputsRowNumber);
                }
                else
                {
                    AddRowToGrid(CreateEditor(item), element.AttName, this.gridProps, ref iPropsRowNumber);
                }
            }

            // Methods carrying the attribute are offered as buttons below the properties.
            var methodList = from methods in fbSelected.GetType().GetMethods()
                             let att = (FBConfigurablePropertyAttribute)Attribute.GetCustomAttribute(methods, typeof(FBConfigurablePropertyAttribute))
                             where att != null
                             orderby att.SortOrder
                             select new
                             {
                                 AttName = string.IsNullOrEmpty(att.Description) ? methods.Name : att.Description
                                 , MethodInfo = methods
                             };

            foreach (var element in methodList)
            {
                Button btn = new Button();
                btn.Content = element.AttName;
                btn.Tag = element.MethodInfo;
                btn.Margin = new Thickness(0, 2, 0, 2);
                btn.Click += new RoutedEventHandler(MethodButton_Click);
                AddRowToGrid(btn, string.Empty, this.gridProps, ref iPropsRowNumber);
            }

            // The device address of an external location can be named in the program's alias list.
            if (fbSelected is ExternalLocationFunctionBlock)
            {
                ConfigureLocationPicker(fbSelected as ExternalLocationFunctionBlock, ref iPropsRowNumber);

                Button btnAlias = new Button();
                btnAlias.Content = "Create alias...";
                btnAlias.Margin = new Thickness(0, 2, 0, 2);
                btnAlias.Click += new RoutedEventHandler(AliasButton_Click);
                AddRowToGrid(btnAlias, string.Empty, this.gridProps, ref iPropsRowNumber);
            }
        }

        protected void AddRowToGrid(UIElement elem, String strDescription, Grid gridTarget, ref int iRowNumber)
        {
            RowDefinition rd = new RowDefinition();
            rd.Height = GridLength.Auto;
            gridTarget.RowDefinitions.Add(rd);

            TextBlock txtDescription = new TextBlock();
            txtDescription.Text = strDescription;
            txtDescription.Margin = new Thickness(0, 3, 6, 0);
            txtDescription.HorizontalAlignment = HorizontalAlignment.Right;
            txtDescription.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(txtDescription, iRowNumber);
            Grid.SetColumn(txtDescription, 0);
            gridTarget.Children.Add(txtDescription);

            Grid.SetRow(elem, iRowNumber);
            Grid.SetColumn(elem, 1);
            gridTarget.Children.Add(elem);

            iRowNumber = iRowNumber + 1;
        }

        /// <summary>
        /// Picks the editor from the property's type: TimeSpanBox for times, ScalarBox for the
        /// float and short values the device holds, ColorComboBox for colours, a choice list for
        /// enumerations and the other value sets, and a text box for strings.
        /// </summary>
        protected UIElement CreateEditor(PropertyEditorItem item)
        {
            Type type = item.PropInfo.PropertyType;
            object objValue = GetEditedValue(item);

            if (type == typeof(TimeSpan))
            {
                return AddTextEditor(new TimeSpanBox((TimeSpan?)objValue), item);
            }
            else if (type == typeof(float))
            {
                return AddTextEditor(new ScalarBox(ScalarType.Float, (float?)objValue, null, null), item);
            }
            else if (type == typeof(short))
            {
                return AddTextEditor(new ScalarBox(ScalarType.Short, (short?)objValue, null, null), item);
            }
            else if (type == typeof(Color))
            {
                ColorComboBox cboColor = new ColorComboBox();
                return ConfigureChoiceEditor(cboColor, item);
            }
            else if (type.IsEnum)
            {
                List<KeyValuePair<string, object>> lstChoices = new List<KeyValuePair<string, object>>();
                foreach (Object enumElement in Enum.GetValues(type))
                {
                    lstChoices.Add(new KeyValuePair<string, object>(((Enum)enumElement).Description(), enumElement));
                }
                return CreateChoiceEditor(item, lstChoices);
            }
            else if (type == typeof(DashStyle))
            {
                // These are the styles a connector saves by name.
                List<KeyValuePair<string, object>> lstChoices = new List<KeyValuePair<string, object>>();
                lstChoices.Add(new KeyValuePair<string, object>("Solid", DashStyles.Solid));
                lstChoices.Add(new KeyValuePair<string, object>("Dash", Connector.s_dashStyleDash));
                lstChoices.Add(new KeyValuePair<string, object>("Dot", Connector.s_dashStyleDot));
                lstChoices.Add(new KeyValuePair<string, object>("DashDot", Connector.s_dashStyleDashDot));
                lstChoices.Add(new KeyValuePair<string, object>("DashDotDot", Connector.s_dashStyleDashDotDot));
                return CreateChoiceEditor(item, lstChoices);
            }
            else if (type == typeof(FontFamily))
            {
                List<KeyValuePair<string, object>> lstChoices = new List<KeyValuePair<string, object>>();
                foreach (FontFamily family in Fonts.SystemFontFamilies.OrderBy(f => f.Source))
                {
                    lstChoices.Add(new KeyValuePair<string, object>(family.Source, family));
                }
                return CreateChoiceEditor(item, lstChoices);
            }
            else if (type == typeof(InternalVariable))
            {
                // The variables defined in the program (Tools, Internal Variables).
                List<KeyValuePair<string, object>> lstChoices = new List<KeyValuePair<string, object>>();
                if (MainWindow.Window.CurrentProgram != null && MainWindow.Window.CurrentProgram.IVMgr != null)
                {
                    foreach (InternalVariable iv in MainWindow.Window.CurrentProgram.IVMgr.BindableVars)
                    {
                        lstChoices.Add(new KeyValuePair<string, object>(iv.ToStringNullSafe(), iv));
                    }
                }
                return CreateChoiceEditor(item, lstChoices);
            }

            // The other configurable properties are strings.
            TextBox txtString = new TextBox();
            txtString.Text = objValue.ToStringNullSafe();
            if (item.Attribute.NumLines > 1)
            {
                txtString.AcceptsReturn = true;
                txtString.TextWrapping = TextWrapping.Wrap;
                txtString.MinLines = item.Attribute.NumLines;
                txtString.MaxLines = item.Attribute.NumLines;
                txtString.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
            return AddTextEditor(txtString, item);
        }

        protected TextBox AddTextEditor(TextBox txt, PropertyEditorItem item)
        {
            txt.Tag = item;
            txt.Margin = new Thickness(0, 1, 0, 1);
            txt.PreviewKeyDown += new KeyEventHandler(TextEditor_PreviewKeyDown);
            txt.LostFocus += new RoutedEventHandler(TextEditor_LostFocus);
            m_lstTextEditors.Add(txt);
            return txt;
        }

        protected ComboBox CreateChoiceEditor(PropertyEditorItem item, List<KeyValuePair<string, object>> lstChoices)
        {
            ComboBox cbo = new ComboBox();
            foreach (KeyValuePair<string, object> choice in lstChoices)
            {
                ComboBoxItem cboItem = new ComboBoxItem();
                cboItem.Content = choice.Key;
                cboItem.Tag = choice.Value;
                cbo.Items.Add(cboItem);
            }
            return ConfigureChoiceEditor(cbo, item);
        }

        /// <summary>
        /// Selects the item whose Tag holds the current value; a value that is not among the
        /// choices is shown as an extra first item.
        /// </summary>
        protected ComboBox ConfigureChoiceEditor(ComboBox cbo, PropertyEditorItem item)
        {
            object objValue = GetEditedValue(item);
            ComboBoxItem cboSelected = cbo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => object.Equals(i.Tag, objValue));
            if (cboSelected == null && objValue != null)
            {
                cboSelected = new ComboBoxItem();
                cboSelected.Content = objValue.ToStringNullSafe();
                cboSelected.Tag = objValue;
                cbo.Items.Insert(0, cboSelected);
            }
            cbo.SelectedItem = cboSelected;
            cbo.Tag = item;
            cbo.Margin = new Thickness(0, 1, 0, 1);
            // Attached after the selection above, so only the user's choice is taken as an edit.
            cbo.SelectionChanged += new SelectionChangedEventHandler(ChoiceEditor_SelectionChanged);
            return cbo;
        }

        /// <summary>
        /// Fills a pin control's list with the pins this pin can be assigned to: those of the
        /// blocks beside it that it can consume, after an empty entry that clears the assignment. A
        /// pin marked ExternalAssignment is assigned from outside this level, so it only shows its
        /// assignment.
        /// </summary>
        protected void ConfigurePinAssignment(ComboBox cbo, Pin pin, bool bExternalAssignment)
        {
            ComboBoxItem cboItem = new ComboBoxItem();
            cboItem.Content = string.Empty;
            cboItem.Tag = null;
            cbo.Items.Add(cboItem);

            ComboBoxItem cboSelected = cboItem;
            bool bConsumer = pin.HasPinMask(PinType.ValueConsumer) || pin.HasPinMask(PinType.ReferenceConsumer);
            if (!bExternalAssignment && bConsumer && pin.FunctionBlock != null && pin.FunctionBlock.Parent != null)
            {
                foreach (FunctionBlock fb in pin.FunctionBlock.Parent.FunctionBlocks)
                {
                    foreach (BoundaryItem bi in pin.ListConsumableBoundaryItemsNEW(fb))
                    {
                        cboItem = new ComboBoxItem();
                        cboItem.Content = bi.ToString();
                        cboItem.Tag = bi.ComplexPin;
                        cbo.Items.Add(cboItem);
                        if (bi.ComplexPin == pin.Assignment)
                        {
                            cboSelected = cboItem;
                        }
                    }
                }
            }
            if (pin.Assignment != null && cboSelected.Tag == null)
            {
                cboSelected = new ComboBoxItem();
                cboSelected.Content = pin.Assignment.ToFullName();
                cboSelected.Tag = pin.Assignment;
                cbo.Items.Add(cboSelected);
            }
            cbo.SelectedItem = cboSelected;
            cbo.IsEnabled = !bExternalAssignment && bConsumer;
            cbo.Tag = pin;
            cbo.SelectionChanged += new SelectionChangedEventHandler(PinAssignment_SelectionChanged);
        }

        /// <summary>
        /// Adds the rows that pick an external location by name: its application, its instance (by
        /// the names the profile gives them, else by number), and the alias category and parameter
        /// of its array and register. Each application, instance and parameter choice holds the
        /// location it leads to, so it is written through Location as any other choice; the
        /// category only picks the parameters offered. A row with nothing to offer is disabled.
        /// </summary>
        protected void ConfigureLocationPicker(ExternalLocationFunctionBlock fb, ref int iRowNumber)
        {
            PropertyEditorItem item = new PropertyEditorItem();
            item.Block = fb;
            item.PropInfo = fb.GetType().GetProperty("Location");

            Program prog = fb.AssignedProgram;
            XSeriesAddress xsa = fb.Output.Address;
            string strApp, strCategory = null, strParameter;
            MainWindow.GetAliasAppIDName(xsa.AppID, out strApp);
            List<KeyValuePair<string, object>> lstApps = new List<KeyValuePair<string, object>>();
            List<KeyValuePair<string, object>> lstInstances = new List<KeyValuePair<string, object>>();
            List<string> lstCategories = new List<string>();
            List<KeyValuePair<string, object>> lstParameters = new List<KeyValuePair<string, object>>();

            if (prog != null)
            {
                foreach (string strName in prog.AliasListApplications(null))
                {
                    int? iAppID;
                    if (MainWindow.GetAliasAppIDValue(strName, out iAppID))
                    {
                        lstApps.Add(new KeyValuePair<string, object>(strName, string.Format("{0}.{1}.{2}.{3}", iAppID, xsa.Instance, xsa.Array, xsa.Register)));
                    }
                }

                List<string> lstInstanceNames = prog.ProfileInstanceNames(strApp);
                if (lstInstanceNames.Count == 0)
                {
                    short? sNumInstances;
                    prog.GetProfileValue(strApp, out sNumInstances);
                    for (int i = 0; i < sNumInstances.GetValueOrDefault(); i++)
                    {
                        lstInstanceNames.Add(i.ToString());
                    }
                }
                for (int i = 0; i < lstInstanceNames.Count; i++)
                {
                    lstInstances.Add(new KeyValuePair<string, object>(lstInstanceNames[i], string.Format("{0}.{1}.{2}.{3}", xsa.AppID, i, xsa.Array, xsa.Register)));
                }

                // The category chosen last stays while the application has it; otherwise it is
                // the one of the location's alias.
                lstCategories = prog.AliasListCategories(strApp);
                strCategory = m_strAliasCategory;
                if (!lstCategories.Contains(strCategory))
                {
                    prog.GetAliasArrayAndRegisterNames(xsa.AppID, xsa.Array, xsa.Register, out strCategory, out strParameter);
                }
                foreach (string strName in prog.AliasListParameters(strApp, strCategory))
                {
                    int? iArray, iRegister;
                    if (prog.GetAliasArrayAndRegisterValues(strApp, strCategory, strName, out iArray, out iRegister))
                    {
                        lstParameters.Add(new KeyValuePair<string, object>(strName, string.Format("{0}.{1}.{2}.{3}", xsa.AppID, xsa.Instance, iArray, iRegister)));
                    }
                }
            }

            ComboBox cboApp = CreateChoiceEditor(item, lstApps);
            cboApp.IsEnabled = lstApps.Count > 0;
            AddRowToGrid(cboApp, "Application", this.gridProps, ref iRowNumber);

            ComboBox cboInstance = CreateChoiceEditor(item, lstInstances);
            cboInstance.IsEnabled = lstInstances.Count > 0;
            AddRowToGrid(cboInstance, "Instance", this.gridProps, ref iRowNumber);

            ComboBox cboCategory = new ComboBox();
            cboCategory.ItemsSource = lstCategories;
            cboCategory.SelectedItem = strCategory;
            cboCategory.IsEnabled = lstCategories.Count > 0;
            cboCategory.Margin = new Thickness(0, 1, 0, 1);
            cboCategory.SelectionChanged += new SelectionChangedEventHandler(AliasCategory_SelectionChanged);
            AddRowToGrid(cboCategory, "Category", this.gridProps, ref iRowNumber);

            ComboBox cboParameter = CreateChoiceEditor(item, lstParameters);
            cboParameter.IsEnabled = lstParameters.Count > 0;
            AddRowToGrid(cboParameter, "Parameter", this.gridProps, ref iRowNumber);
        }

        #endregion Building the Editors

        #region Reading and Writing Values

        protected static object GetEditedValue(PropertyEditorItem item)
        {
            return item.PropInfo.GetValue(item.Block, null);
        }

        /// <summary>
        /// Writes a changed value, marks the program modified and raises PropertyUpdated. An
        /// unchanged value is not written again.
        /// </summary>
        protected void SetEditedValue(PropertyEditorItem item, object objNewValue)
        {
            if (object.Equals(GetEditedValue(item), objNewValue))
            {
                return;
            }

            // Marking the program modified saves the undo step, so it comes before the change.
            if (MainWindow.Window.CurrentProgram != null)
            {
                MainWindow.Window.CurrentProgram.Modified = true;
            }

            item.PropInfo.SetValue(item.Block, objNewValue, null);
            if (PropertyUpdated != null)
            {
                PropertyUpdated(item.Block);
            }
        }

        /// <summary>
        /// Checks the text of an editor and writes it to the property when it is valid; otherwise
        /// strError tells why and the property keeps its value.
        /// </summary>
        protected bool CommitTextEditor(TextBox txt, out string strError)
        {
            strError = string.Empty;
            PropertyEditorItem item = txt.Tag as PropertyEditorItem;
            object objValue = null;

            if (txt is TimeSpanBox)
            {
                TimeSpanBox box = txt as TimeSpanBox;
                box.Value = box.Text;
                strError = box.Error;
                if (string.IsNullOrEmpty(strError))
                {
                    objValue = TimeSpan.Parse(box.TimeFormattedForTimeSpan);
                }
            }
            else if (txt is ScalarBox)
            {
                ScalarBox box = txt as ScalarBox;
                box.Value = box.Text;
                strError = box.Error;
                if (string.IsNullOrEmpty(strError))
                {
                    objValue = (box.ScalarType == ScalarType.Short) ? (object)short.Parse(box.Text) : (object)float.Parse(box.Text);
                }
            }
            else
            {
                objValue = txt.Text;
            }

            if (!string.IsNullOrEmpty(strError))
            {
                return false;
            }

            SetEditedValue(item, objValue);
            if (!(txt is TimeSpanBox) && !(txt is ScalarBox))
            {
                // The block may store the value otherwise, e.g. a name made unique.
                txt.Text = GetEditedValue(item).ToStringNullSafe();
            }
            return true;
        }

        #endregion Reading and Writing Values

        #region Event Handlers

        private void TextEditor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox txt = sender as TextBox;
            PropertyEditorItem item = txt.Tag as PropertyEditorItem;

            // Enter commits, except in a text of several lines, where it starts a new line.
            if (e.Key == Key.Return && !(txt.GetType() == typeof(TextBox) && item.Attribute.NumLines > 1))
            {
                string strError;
                if (!CommitTextEditor(txt, out strError))
                {
                    MessageBox.Show(strError, "EZ Block Builder", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape puts back the value last committed.
                if (txt is TimeSpanBox)
                {
                    (txt as TimeSpanBox).RestoreValue();
                }
                else if (txt is ScalarBox)
                {
                    (txt as ScalarBox).RestoreValue();
                }
                else
                {
                    txt.Text = GetEditedValue(item).ToStringNullSafe();
                }
                e.Handled = true;
            }
        }

        private void TextEditor_LostFocus(object sender, RoutedEventArgs e)
        {
            // A value that is not valid stays in the box; ValidateSettings reports it.
            string strError;
            CommitTextEditor(sender as TextBox, out strError);
        }

        private void ChoiceEditor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cbo = sender as ComboBox;
            ComboBoxItem cboItem = cbo.SelectedItem as ComboBoxItem;
            if (cboItem != null)
            {
                SetEditedValue(cbo.Tag as PropertyEditorItem, cboItem.Tag);
                // A choice may change other properties (a variable renames its block), so the
                // editors are rebuilt.
                ReTarget();
            }
        }

        private void AliasCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string strCategory = (sender as ComboBox).SelectedItem as string;
            if (strCategory != null)
            {
                // The location is kept; the editors are rebuilt to offer the category's parameters.
                m_strAliasCategory = strCategory;
                ReTarget();
            }
        }

        private void PinAssignment_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cbo = sender as ComboBox;
            Pin pin = cbo.Tag as Pin;
            ComboBoxItem cboItem = cbo.SelectedItem as ComboBoxItem;
            if (cboItem == null || pin.Assignment == (cboItem.Tag as Pin))
            {
                return;
            }

            if (MainWindow.Window.CurrentProgram != null)
            {
                MainWindow.Window.CurrentProgram.Modified = true;
            }

            if (cboItem.Tag == null)
            {
                pin.ClearConsumerPinAssignment();
            }
            else
            {
                pin.Assignment = cboItem.Tag as Pin;
            }

            // The main window redraws the pin's connector and retargets this editor.
            if (pin.IsInputPin())
            {
                if (InputPinUpdated != null)
                {
                    InputPinUpdated(pin);
                }
            }
            else if (OutputPinUpdated != null)
            {
                OutputPinUpdated(pin);
            }
        }

        private void MethodButton_Click(object sender, RoutedEventArgs e)
        {
            FunctionBlock fb = m_fbTarget;
            ((sender as Button).Tag as MethodInfo).Invoke(fb, null);
            if (PropertyUpdated != null)
            {
                PropertyUpdated(fb);
            }
            ReTarget();
        }

        private void AliasButton_Click(object sender, RoutedEventArgs e)
        {
            ExternalLocationFunctionBlock fb = m_fbTarget as ExternalLocationFunctionBlock;
            if (fb != null && MainWindow.Window.CurrentProgram != null)
            {
                XSeriesAddress xsa = fb.Output.Address;
                AliasCreationWindow dlgAlias = new AliasCreationWindow(MainWindow.Window.CurrentProgram, xsa.AppID, xsa.Array, xsa.Register);
                if (dlgAlias.ShowDialog() == true)
                {
                    // The block shows the alias of its address.
                    fb.RecalculateInstance();
                    if (PropertyUpdated != null)
                    {
                        PropertyUpdated(fb);
                    }
                }
            }
        }

        #endregion Event Handlers
    }
}
