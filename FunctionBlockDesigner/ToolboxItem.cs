/*
 * Shows one palette entry as an optional icon beside a label, and starts a copy drag-and-drop when
 * the entry is pressed. The dragged object is a new instance of the entry's type or, when a file
 * is given, the complex function block loaded from that program file. The page canvas is told the
 * drag comes from the toolbox only while the drag lasts.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace FunctionBlockDesigner
{
    public class ToolBoxItem : ListBoxItem
    {
        protected string m_strLabel = "";
        protected string m_strToolTip = "";
        protected string m_strFile = string.Empty;
        protected StackPanel m_panel = new StackPanel();
        protected Label m_label = new Label();
        protected Image m_image = null;
        protected Type m_type;

        public string Label { get { return m_strLabel; } }
        public Type Type { get { return m_type; } }
        public Image Image { get { return m_image; } }

        /// <summary>
        /// Adds a program file path; when it is set, pressing the entry drags the complex function
        /// block stored in that file.
        /// </summary>
        public ToolBoxItem(string strLabel, Type type, string strImageResourcePath, 
            string strTooltip, string strFile): 
            this(strLabel, type, strImageResourcePath, strTooltip)
        {
            m_strFile = strFile;
        }


        public ToolBoxItem(string strLabel, Type type, string strImageResourcePath, string strTooltip)
        {
            m_strLabel = strLabel;
            m_type = type;

            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;

            m_panel.Orientation = Orientation.Horizontal;
            m_panel.ToolTip = strLabel;

            // The path is resolved as a pack URI inside the application; if creating the bitmap
            // throws, the icon is dropped and only the label is shown.
            if (strImageResourcePath != null && strImageResourcePath.Trim().Length > 0)
            {
                m_image = new Image();
                try
                {
                    m_image.Source = new BitmapImage(new Uri("pack://application:,,,/" + strImageResourcePath));
                }
                catch (Exception e) { m_image = null; }
            }

            if (m_image != null)
            {
                // Sizes the image to its source's own width and height.
                m_image.Width = m_image.Source.Width;
                m_image.Height = m_image.Source.Height;
                m_panel.Children.Add(m_image);
            }
            m_label.Content = m_strLabel;
            m_panel.Children.Add(m_label);

            this.AddChild(m_panel);
            // Replaces the label tooltip set earlier, so strTooltip is what the panel finally
            // shows.
            m_panel.ToolTip = strTooltip;
        }

        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            // While the property settings are invalid, nothing happens, not even the base
            // handling.
            if (MainWindow.Window.PropertySettingsAreValid())
            {
                base.OnMouseLeftButtonDown(e);
                // Activator.CreateInstance needs a public parameterless constructor on m_type.
                object obj = Activator.CreateInstance(m_type);

                // If this is a ComplexFunctionBlock, the object that we need to create is the CFB within the Program
                if (m_strFile != null && m_strFile.Trim().Length > 0)
                {
                    Program prg = new Program();
                    using (FileStream fs = new FileStream(m_strFile,
                                                     FileMode.Open,
                                                     FileAccess.Read,
                                                     FileShare.Read))
                    {
                        // Loads the whole program from the XML file, and the instance created
                        // above is then replaced by the program's complex function block.
                        XmlArchive ar = new XmlArchive(fs, false, GetType().Namespace);
                        prg.SerializeAll(ar, string.Empty);
                    }
                    ComplexFunctionBlock cfbFromFile = prg.ComplexFunctionBlock;
                    obj = cfbFromFile;
                }
                // The data is stored under m_type as its format, so a drop target reads it back by
                // that type.
                DataObject dataObject = new DataObject(m_type, obj);
                if (MainWindow.Window.CurrentProgramControl != null)
                    MainWindow.Window.CurrentProgramControl.Canvas.DragSource = PageCanvas.DragSourceEnum.Toolbox;

                try
                {
                    // DoDragDrop blocks until the drop ends, and the finally block resets the drag
                    // source to Outside even if it throws.
                    DragDropEffects result = DragDrop.DoDragDrop(this, dataObject, DragDropEffects.Copy);
                }
                finally
                {
                    if (MainWindow.Window.CurrentProgramControl != null)
                        MainWindow.Window.CurrentProgramControl.Canvas.DragSource = PageCanvas.DragSourceEnum.Outside;
                }
            }
        }
    }
}
