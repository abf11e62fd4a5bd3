/*
 * A user control whose code only loads the content declared in its XAML through
 * InitializeComponent, adding no state or event handling of its own.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using Keys = System.Windows.Forms.Keys;

using Fenrivio.Util;
using System.Windows.Threading;

namespace Fenrivio2.Views
{
    /// <summary>
    /// Interaction logic for FenrivioLoggingView.xaml
    /// </summary>
    public partial class FenrivioLoggingView : System.Windows.Controls.UserControl
    {
        public FenrivioLoggingView()
        {
            InitializeComponent();
        }
    }
}
