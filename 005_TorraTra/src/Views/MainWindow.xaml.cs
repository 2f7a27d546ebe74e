/*
 * Main application window that takes the device monitor view model as its data context and throws
 * on a null one. The device list hands its multi-selection to the view model, and each video matrix
 * check box writes back to its alarm input's ChannelsSelected at the check box's own index.
 */
using TorraTra.ViewModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TorraTra.Views;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
    }

    public MainWindow(DeviceMonitorViewModel viewModel)
        : this()
    {
        InitializeComponent();
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }

    private void DeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ((DeviceMonitorViewModel)DataContext).SetSelectedDevices(((ListBox)sender).SelectedItems.Cast<DeviceViewModel>());
    }

    private void VideoMatrixChannel_Click(object sender, RoutedEventArgs e)
    {
        // The check box's container sits in the ChannelsSelected items control of one alarm input,
        // and its position there is the channel index.
        var checkBox = (CheckBox)sender;
        var container = VisualTreeHelper.GetParent(checkBox);
        var channels = ItemsControl.ItemsControlFromItemContainer(container);
        var alarmIn = (DeviceViewModel.AlarmInVideoMatrix.AlarmInVideo)channels.DataContext;
        alarmIn.ChannelsSelected[channels.ItemContainerGenerator.IndexFromContainer(container)] = checkBox.IsChecked == true;
    }
}
