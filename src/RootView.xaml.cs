/*
 * Code-behind for the setup window. The constructor binds it to RootViewModel and closes the
 * window when the view model raises RequestClose. Dragging the title moves the window. The
 * ShowShield attached property and ShieldIcon let markup flag elements with the system shield
 * icon.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Cyteza.Ets5.Setup
{
    /// <summary>
    /// Interaction logic for RootView.xaml
    /// </summary>
    public partial class RootView
    {
        public RootView(RootViewModel viewModel)
        {
            DataContext = viewModel;
            viewModel.RequestClose += delegate 
            {
                Close();
            };
            InitializeComponent();
        }

        /// <summary>
        /// DragMove must run while the left button is down, which this handler ensures, so the
        /// borderless title can move the window.
        /// </summary>
        private void Title_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// Attached boolean defaulting to false; XAML needs the GetShowShield/SetShowShield pair to
        /// use attached syntax.
        /// </summary>
        public static readonly DependencyProperty ShowShieldProperty =
            DependencyProperty.RegisterAttached(
                "ShowShield",
                typeof(bool),
                typeof(RootView),
                new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Each read builds a new BitmapSource from the system shield icon handle.
        /// </summary>
        public static BitmapSource ShieldIcon
        {
            get
            {
                return Imaging.CreateBitmapSourceFromHIcon(
                    System.Drawing.SystemIcons.Shield.Handle,
                    System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
            }
        }

        public static bool GetShowShield(DependencyObject obj)
        {
            return (bool)obj.GetValue(ShowShieldProperty);
        }

        public static void SetShowShield(DependencyObject obj, bool value)
        {
            obj.SetValue(ShowShieldProperty, value);
        }
    }
}
