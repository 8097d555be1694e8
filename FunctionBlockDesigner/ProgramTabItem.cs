/*
 * Subclasses TabItem so that clicking a Button named PART_Close in its template raises a bubbling
 * CloseTab routed event, which an ancestor can handle.
 */
using System.Windows;
using System.Windows.Controls;

namespace FunctionBlockDesigner
{
    public class ProgramTabItem:TabItem
    {
        static ProgramTabItem()
        {
            CloseProgramTabItemEvent =EventManager.RegisterRoutedEvent("CloseTab", RoutingStrategy.Bubble,typeof(RoutedEventHandler),typeof(ProgramTabItem));
            // Makes the control use a default style keyed to its own type, so its template must
            // come from such a style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgramTabItem),new FrameworkPropertyMetadata(typeof(ProgramTabItem)));
        }
        public static readonly RoutedEvent CloseProgramTabItemEvent;

        public event RoutedEventHandler CloseTab

        {
            add { AddHandler(CloseProgramTabItemEvent, value); }
            remove { RemoveHandler(CloseProgramTabItemEvent, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // If the template has no Button named PART_Close, no handler is attached and CloseTab
            // is never raised.
            var closeButton = GetTemplateChild("PART_Close") as Button;
            if (closeButton!=null)
            {
                closeButton.Click += closeButton_Click;
            }
        }
        void closeButton_Click(object sender, RoutedEventArgs e)
        {
            // The event bubbles up from this tab with the tab as its source, so a handler higher
            // up can tell which tab to close.
            RaiseEvent(new RoutedEventArgs(CloseProgramTabItemEvent, this));
        }
    }
}
