/*
 * Splash window with no behaviour beyond loading its markup.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace MimeNo;

public partial class ClosingSplashWindow : Window
{
    public ClosingSplashWindow() => InitializeComponent();
}
