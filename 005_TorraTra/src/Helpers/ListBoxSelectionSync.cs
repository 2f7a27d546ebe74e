/*
 * Mirrors a ListBox's SelectedItems one way into the list given through the SynchronizeWith
 * attached property. Every selection change rewrites the whole target list, and edits to that list
 * never change the selection.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace TorraTra.Helpers
{
    public static class ListBoxSelectionSync
    {
        public static readonly DependencyProperty SynchronizeWithProperty =
            DependencyProperty.RegisterAttached("SynchronizeWith", typeof(IList), typeof(ListBoxSelectionSync), new PropertyMetadata(null, OnSynchronizeWithChanged));

        public static void SetSynchronizeWith(DependencyObject element, IList value)
        {
            element.SetValue(SynchronizeWithProperty, value);
        }

        public static IList GetSynchronizeWith(DependencyObject element)
        {
            return (IList)element.GetValue(SynchronizeWithProperty);
        }

        private static void OnSynchronizeWithChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            if (dependencyObject is not ListBox listBox)
            {
                return;
            }

            // Unsubscribing first means that rebinding to another list never leaves two handlers,
            // and a null value simply detaches.
            listBox.SelectionChanged -= OnListBoxSelectionChanged;

            if (e.NewValue is IList)
            {
                listBox.SelectionChanged += OnListBoxSelectionChanged;
                // Syncing at once copies any selection that existed before the list was attached.
                SyncSelection(listBox);
            }
        }

        private static void OnListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListBox listBox)
            {
                SyncSelection(listBox);
            }
        }

        private static void SyncSelection(ListBox listBox)
        {
            IList targetList = GetSynchronizeWith(listBox);
            if (targetList is null)
            {
                return;
            }

            // Clearing and refilling keeps the list equal to SelectedItems in the same order. For
            // an ObservableCollection this raises a reset notification followed by one add per
            // item.
            targetList.Clear();
            foreach (object item in listBox.SelectedItems)
            {
                targetList.Add(item);
            }
        }
    }
}
