/*
 * Fills a combo box with one entry for each color exposed as a property on the WPF Colors class,
 * found by reflection when the control is constructed. Each entry shows a small swatch beside the
 * property name. The Color value itself is kept in the item's Tag, so selection code can read it
 * without parsing the text.
 */
using System;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media;

namespace FunctionBlockDesigner
{
    public class ColorComboBox : ComboBox
    {
        public ColorComboBox()
        {
            Color color;
            Canvas canvas = null;
            StackPanel panel = null;
            TextBlock text = null;

            Type colorsType = typeof(Colors);
            PropertyInfo[] colorInfo = colorsType.GetProperties();
            // First fetch the info for the Colors exposed option elements.
            foreach (PropertyInfo propertyInfo in colorInfo)
            {
                // A property is kept only when every accessor it exposes is both public and
                // static; one accessor failing either test excludes it.
                bool bValid = true;
                MethodInfo[] methodInfo = propertyInfo.GetAccessors();
                foreach (MethodInfo method in methodInfo)
                {
                    if (!(method.IsStatic && method.IsPublic))
                        bValid = false;
                }

                if (bValid)
                {
                    // Add elements.
                    ComboBoxItem item = new ComboBoxItem();

                    canvas = new Canvas();
                    canvas.Height = 15;
                    canvas.Width = 15;
                    text = new TextBlock();
                    text.Text = "  " + propertyInfo.Name;
                    panel = new StackPanel();
                    panel.Orientation = Orientation.Horizontal;
                    panel.Children.Add(canvas);
                    panel.Children.Add(text);

                    // The color is looked up by the property name, and a null result falls back to
                    // Transparent so the swatch still gets a brush.
                    object colorObject = ColorConverter.ConvertFromString(propertyInfo.Name);
                    if (colorObject != null)
                    {
                        color = (Color)colorObject;
                    }
                    else
                    {
                        color = Colors.Transparent;
                    }
                    canvas.Background = new SolidColorBrush(color);
                    item.Content = panel;
                    // Tag carries the Color value, while the displayed text has two leading spaces
                    // to leave a gap after the swatch.
                    item.Tag = color;

                    this.Items.Add(item);
                }
            }
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
        }
    }
}
