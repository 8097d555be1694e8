/*
 * Builds a small read-only summary window that lists a function block's configurable properties as
 * label/value rows in two grids, one for inputs and one for other properties. Setting Target
 * clears both grids and, except for a Connector, calls ConfigureFBProperties. That method finds
 * properties marked with FBConfigurablePropertyAttribute by reflection and passes each one to
 * AddRowToGrid. AddRowToGrid appends a fixed-height row and advances the caller's row counter. The
 * window then sizes its own height from the number of text lines it added, and it hides itself
 * when the mouse moves over it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Reflection;
using FunctionBlockDesigner.Extensions;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Interaction logic for FBPropertySummaryWindow.xaml
    /// </summary>
    public partial class FBPropertySummaryWindow : Window
    {
        /// <summary>
        /// Block whose properties are currently shown; Target reads and writes it.
        /// </summary>
        private FunctionBlock m_fbSelected = null;
        /// <summary>
        /// Lock object held while AddRowToGrid adds a row definition and its two children as one
        /// step.
        /// </summary>
        private object m_objLock = new object();

        public FBPropertySummaryWindow()
        {
            // The summary window is set not to take keyboard focus.
            this.Focusable = false;
            InitializeComponent();
        }

        /// <summary>
        /// Assigning a block always clears every row and child in both grids first, so rows from
        /// the previous block never stay behind; null or a Connector leaves the grids empty.
        /// </summary>
        public FunctionBlock Target
        {
            set
            {
                m_fbSelected = value;
                this.gridInputs.Children.Clear();
                this.gridInputs.RowDefinitions.Clear();
                this.gridProps.Children.Clear();
                this.gridProps.RowDefinitions.Clear();
                if (!(m_fbSelected is Connector))
                {
                    ConfigureFBProperties(m_fbSelected);
                }
            }
            get
            {
                return m_fbSelected;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }


        /// <summary>
        /// Each text line is 15 units high; a count of zero or less still gives one line, e.g. 3
        /// lines gives 45 and 0 gives 15. Min, max and height are all set to the same value so the
        /// grid cannot stretch or shrink the row.
        /// </summary>
        private void CreateRowForGrid(int iNumLines, Grid gridTarget)
        {
            int iHeight = 15;
            if (iNumLines > 0)
            {
                iHeight = iNumLines * iHeight;
            }
            RowDefinition rd = new RowDefinition();
            rd.Height = new GridLength(iHeight);
            rd.MaxHeight = iHeight;
            rd.MinHeight = iHeight;
            gridTarget.RowDefinitions.Add(rd);
        }

        /// <summary>
        /// Places the description in column 0, right-aligned, and the value element in column 1,
        /// both in row iRowNumber, and then increments the caller's counter so the next call lands
        /// in the following row. Rows are numbered per grid, so each grid needs its own counter.
        /// </summary>
        public void AddRowToGrid(TextBlock elem, String strDescription, int iNumLines, Grid gridTarget, ref int iRowNumber)
        {
            TextBlock txtDescription;
            lock (m_objLock)
            {
                CreateRowForGrid(iNumLines, gridTarget);


                txtDescription = new TextBlock();
                txtDescription.Text = strDescription;
                txtDescription.FontSize = 12;
                txtDescription.FontWeight = FontWeights.Normal;
                txtDescription.Margin = new Thickness(0,0,6,0);
                txtDescription.HorizontalAlignment = HorizontalAlignment.Right;
                txtDescription.VerticalAlignment = VerticalAlignment.Top;
                Grid.SetColumnSpan(txtDescription, 1);
                Grid.SetRow(txtDescription, iRowNumber);
                Grid.SetColumn(txtDescription, 0);

                elem.FontSize = 12;
                elem.FontWeight = FontWeights.Normal;
                elem.Margin = new Thickness(0, 0, 0, 0);
                elem.HorizontalAlignment = HorizontalAlignment.Left;
                elem.VerticalAlignment = VerticalAlignment.Top;
                elem.TextWrapping = TextWrapping.Wrap;
                // Carriage returns and line feeds become spaces, so multi-line values wrap inside
                // the fixed row height instead of forcing line breaks.
                elem.Text = elem.Text.Replace('\r', ' ');
                elem.Text = elem.Text.Replace('\n', ' ');
                Grid.SetColumnSpan(elem, 1);
                Grid.SetRow(elem, iRowNumber);
                Grid.SetColumn(elem, 1);

                gridTarget.Children.Add(txtDescription);
                gridTarget.Children.Add(elem);

            }
            iRowNumber = iRowNumber + 1;
        }

        /// <summary>
        /// Builds every row for the block and then sets the window height; with a null block
        /// nothing is added and the height is left unchanged.
        /// </summary>
        public void ConfigureFBProperties(FunctionBlock fbSelected)
        {
            if (fbSelected != null)
            {
                
                // Counts text lines for the height: it starts at 1, the Name row adds 1, and each
                // shown property adds its NumLines.
                int iHeight = 1;
                int iInputsRowNumber = 0;
                int iPropsRowNumber = 0;

                // Keeps only public properties that carry FBConfigurablePropertyAttribute, sorted
                // by SortOrder. The label is the attribute's Description, or the property name
                // when that is empty. This is a deferred LINQ query, so the reflection runs again
                // each time it is enumerated: once by SingleOrDefault and once by the foreach.
                var propsList = from props in fbSelected.GetType().GetProperties()
                                let att = (FBConfigurablePropertyAttribute)Attribute.GetCustomAttribute(props, typeof(FBConfigurablePropertyAttribute))
                                let attSource = (FBConfigurablePropertyDataSourceAttribute)Attribute.GetCustomAttribute(props, typeof(FBConfigurablePropertyDataSourceAttribute))
                                where att != null
                                orderby att.SortOrder
                                select new
                                {
                                    AttName = string.IsNullOrEmpty(att.Description) ? props.Name : att.Description
                                    , AttMinValue = att.MinValue
                                    , AttMaxValue = att.MaxValue
                                    , AttNumLines = att.NumLines
                                    , AttSortOrder = att.SortOrder
                                    , IsInput = (attSource != null ? true : false)
                                    , Method = (attSource != null ? attSource.Method : string.Empty)
                                    , PropInfo = props
                                };

                var methodList = from methods in fbSelected.GetType().GetMethods()
                                let att = (FBConfigurablePropertyAttribute)Attribute.GetCustomAttribute(methods, typeof(FBConfigurablePropertyAttribute))
                                where att != null
                                orderby att.SortOrder
                                select new
                                {
                                    AttName = string.IsNullOrEmpty(att.Description) ? methods.Name : att.Description
                                    , AttMinValue = att.MinValue
                                    , AttMaxValue = att.MaxValue
                                    , AttNumLines = att.NumLines
                                    , AttSortOrder = att.SortOrder
                                    , MethodInfo = methods
                                };

                // Matches on the label rather than on the property name, so it finds a property
                // whose label resolves to "Name".
                var nameElm = propsList.SingleOrDefault(s => s.AttName == "Name");


                TextBlock txt = new TextBlock();
                txt.Height = 15;
                txt.FontSize = 12;
                txt.FontWeight = FontWeights.Normal;
                txt.Margin = new Thickness(0, 0, 0, 0);
                txt.HorizontalAlignment = HorizontalAlignment.Left;
                txt.VerticalAlignment = VerticalAlignment.Top;
                txt.Text = nameElm.PropInfo.GetValue(fbSelected, null).ToStringNullSafe();
                // The name always takes the first row of the inputs grid; the general branch below
                // skips it so it is not shown twice.
                AddRowToGrid(txt, "Name", 1, this.gridInputs, ref iInputsRowNumber);

                iHeight++;

                foreach(var element in propsList)
                {
                    TextBlock txtProp = new TextBlock();
                    txtProp.Height = 15 * Math.Max(1, element.AttNumLines);
                    txtProp.FontSize = 12;
                    txtProp.FontWeight = FontWeights.Normal;
                    txtProp.Margin = new Thickness(0, 0, 0, 0);
                    txtProp.HorizontalAlignment = HorizontalAlignment.Left;
                    txtProp.VerticalAlignment = VerticalAlignment.Top;

                    // Each property goes to exactly one branch: TimeSpan, then enum, then Pin,
                    // then everything else. A Pin that is neither an input nor a periodic output
                    // gets no row.
                    if (element.PropInfo.PropertyType == typeof(TimeSpan))
                    {
                        TimeSpan ts = (TimeSpan)element.PropInfo.GetValue(fbSelected, null);
                        // TimeSpanBox supplies the display text for the span.
                        TimeSpanBox box = new TimeSpanBox(ts);
                        txtProp.Text = box.Value;
                        AddRowToGrid(txtProp, element.AttName, element.AttNumLines, this.gridProps, ref iPropsRowNumber);
                        iHeight = iHeight + element.AttNumLines;
                    }
                    else if (element.PropInfo.PropertyType.BaseType == typeof(Enum))
                    {
                        // Maps each enum value to its Description() text, so the current value can
                        // be shown as text by looking up its boxed value.
                        Array arr = Enum.GetValues(element.PropInfo.PropertyType);
                        Dictionary<object, String> dictDescrs = new Dictionary<object, string>();
                        List<Object> items = new List<object>();
                        foreach (Object enumElement in arr)
                        {
                            dictDescrs.Add(enumElement, ((Enum)enumElement).Description());
                            items.Add(((Enum)enumElement).Description());
                        }
                        try
                        {
                            // If the current value is not a key in the table, the lookup throws;
                            // the catch logs it and shows an empty value instead.
                            txtProp.Text = dictDescrs[element.PropInfo.GetValue(fbSelected, null)];
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Unable to set selection for combo box enumeration: {0}", ex.ToString());
                            txtProp.Text = "";
                        }
                        AddRowToGrid(txtProp, element.AttName, element.AttNumLines, this.gridProps, ref iPropsRowNumber);
                        iHeight = iHeight + element.AttNumLines;

                    }
                    else if (element.PropInfo.PropertyType == typeof(Pin))
                    {
                        Pin pin = (Pin)element.PropInfo.GetValue(fbSelected, null);
                        
                        // Input pins go to the inputs grid and periodic output pins go to the
                        // properties grid; both show the full name of the assigned item, or an
                        // empty string when nothing is assigned.
                        if(pin.IsInputPin())
                        {
                            string strInputText = string.Empty;
                            if (pin.Assignment != null)
                            {
                                strInputText = pin.Assignment.ToFullName();
                            }
                            txtProp.Text = strInputText;
                            AddRowToGrid(txtProp, element.AttName, element.AttNumLines, this.gridInputs, ref iInputsRowNumber);
                            iHeight = iHeight + element.AttNumLines;
                        }
                        else if(pin.IsPeriodicOutputPin())
                        {
                            string strInputText = string.Empty;
                            if (pin.Assignment != null)
                            {
                                strInputText = pin.Assignment.ToFullName();
                            }
                            txtProp.Text = strInputText;
                            AddRowToGrid(txtProp, element.AttName, element.AttNumLines, this.gridProps, ref iPropsRowNumber);
                            iHeight = iHeight + element.AttNumLines;
                        }



                    }
                    else if (element.AttName != "Name" &&  //skip the name field since we show this separately in the form
                            (element.AttName != "Comment"||(!(fbSelected is TextBoxBlock) && !(fbSelected is Connector)))
                            )
                    {
                        txtProp.Text = element.PropInfo.GetValue(fbSelected, null).ToStringNullSafe();
                        AddRowToGrid(txtProp, element.AttName, element.AttNumLines, this.gridProps, ref iPropsRowNumber);
                        iHeight = iHeight + element.AttNumLines;

                    }
                }
                // Converts lines to pixels at 15 per line, plus 2. For example, Name plus one
                // 2-line property gives iHeight 1+1+2 = 4, so the height is 62.
                this.Height = (iHeight * 15) + 2;


            }

            
        }

        /// <summary>
        /// Any mouse movement over the window hides it.
        /// </summary>
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            this.Hide();
        }
    }
}
