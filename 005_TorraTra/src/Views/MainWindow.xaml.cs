/*
 * Main application window that takes the device monitor view model as its data context and throws
 * on a null one.
 */
using TorraTra.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;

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
}
