/*
 * Lets XAML run a command when a ListBox item is double-clicked. Setting the Attach attached
 * property to true hooks the list's preview double-click event, and the handler runs the Command
 * attached property with a null parameter. Double-clicks outside any item container do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TorraTra.Helpers
{
    public static class ListBoxMouseDoubleClickCommandBehavior
    {
        /// <summary>
        /// The registered name comes from the getter's name with Get removed, so it reads Attach
        /// and stays matched to its accessors.
        /// </summary>
        public static readonly DependencyProperty AttachProperty =
            DependencyProperty.RegisterAttached(nameof(GetAttach).Replace("Get", ""), typeof(bool), typeof(ListBoxMouseDoubleClickCommandBehavior), new PropertyMetadata(false, OnAttachChanged));

        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.RegisterAttached(nameof(GetCommand).Replace("Get", ""), typeof(ICommand), typeof(ListBoxMouseDoubleClickCommandBehavior));

        public static bool GetAttach(ListBox listBox)
        {
            return (bool)listBox.GetValue(AttachProperty);
        }

        public static void SetAttach(ListBox listBox, bool value)
        {
            listBox.SetValue(AttachProperty, value);
        }

        public static ICommand GetCommand(ListBox listBox)
        {
            return (ICommand)listBox.GetValue(CommandProperty);
        }

        public static void SetCommand(ListBox listBox, ICommand value)
        {
            listBox.SetValue(CommandProperty, value);
        }

        private static void OnAttachChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ListBox listBox)
            {
                return;
            }

            // WPF calls this callback only when the value actually changes, so setting true twice
            // does not subscribe twice.
            if ((bool)e.NewValue)
            {
                listBox.PreviewMouseDoubleClick += OnPreviewMouseDoubleClick;
            }
            else
            {
                listBox.PreviewMouseDoubleClick -= OnPreviewMouseDoubleClick;
            }
        }

        private static void OnPreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ListBox listBox)
            {
                return;
            }

            if (e.OriginalSource is not DependencyObject source)
            {
                return;
            }

            // ContainerFromElement walks up from the clicked element to its ListBoxItem. It gives
            // null for clicks on blank space or the scrollbar, and those are ignored here.
            if (ItemsControl.ContainerFromElement(listBox, source) is not ListBoxItem)
            {
                return;
            }

            ICommand command = GetCommand(listBox);
            if (command is null || !command.CanExecute(null))
            {
                return;
            }

            command.Execute(null);
            // The event is marked handled only after the command has run, so ignored clicks keep
            // their normal processing.
            e.Handled = true;
        }
    }
}
