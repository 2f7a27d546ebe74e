/*
 * Borderless, centred splash window that App shows first and closes once MainWindow has loaded.
 */
namespace BRAVANIA.TorraTra.Views
{
    /// <summary>
    /// Interaction logic for SplashWindow.xaml
    /// </summary>
    public partial class SplashWindow
    {
        public SplashWindow()
        {
            InitializeComponent();
        }
    }
}
