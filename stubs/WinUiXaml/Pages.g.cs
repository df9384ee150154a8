// Stand-in for what the WinUI XAML compiler generates for MainWindow.xaml and the pages under
// src/Views: InitializeComponent, one field per x:Name with the element type the XAML gives it, and
// the event handlers the XAML wires. Compiled off Windows only (see App.g.cs); it follows the XAML
// by hand, so a renamed x:Name or handler must be renamed here too.
#nullable enable
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace CydaNo.App
{
    partial class MainWindow
    {
        private bool _contentLoaded;
        private Frame RootFrame = null!;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            Application.LoadComponent(this, new System.Uri("ms-appx:///src/MainWindow.xaml"), ComponentResourceLocation.Application);
            RootFrame = (Frame)Content;
        }
    }
}

namespace CydaNo.App.Views
{
    partial class WelcomePage
    {
        private bool _contentLoaded;
        private Image WelcomeLogo = null!;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            Application.LoadComponent(this, new System.Uri("ms-appx:///src/Views/WelcomePage.xaml"), ComponentResourceLocation.Application);
            WelcomeLogo = (Image)FindName("WelcomeLogo");
        }
    }

    partial class NetworkInfoPage
    {
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            Application.LoadComponent(this, new System.Uri("ms-appx:///src/Views/NetworkInfoPage.xaml"), ComponentResourceLocation.Application);
        }
    }

    partial class LoginPage
    {
        private bool _contentLoaded;
        private TextBox EmailTextBox = null!;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            Application.LoadComponent(this, new System.Uri("ms-appx:///src/Views/LoginPage.xaml"), ComponentResourceLocation.Application);
            EmailTextBox = (TextBox)FindName("EmailTextBox");
            EmailTextBox.TextChanged += EmailTextBox_TextChanged;
        }
    }

    partial class ProductSelectionPage
    {
        private bool _contentLoaded;
        private RadioButtons BillingPeriodButtons = null!;
        private ListView ProductsList = null!;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            Application.LoadComponent(this, new System.Uri("ms-appx:///src/Views/ProductSelectionPage.xaml"), ComponentResourceLocation.Application);
            BillingPeriodButtons = (RadioButtons)FindName("BillingPeriodButtons");
            ProductsList = (ListView)FindName("ProductsList");
            BillingPeriodButtons.SelectionChanged += BillingPeriodButtons_SelectionChanged;
        }
    }

    partial class WaitingPage
    {
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            Application.LoadComponent(this, new System.Uri("ms-appx:///src/Views/WaitingPage.xaml"), ComponentResourceLocation.Application);
        }
    }

    partial class AuthenticatedHomePage
    {
        private bool _contentLoaded;
        private Grid LayoutRoot = null!;
        private VisualState NarrowLayout = null!;
        private VisualState DesktopLayout = null!;
        private Grid HeaderHost = null!;
        private ScrollViewer ContentScrollViewer = null!;
        private Grid ContentHost = null!;
        private Grid ProtectionOrb = null!;
        private ScaleTransform OrbScale = null!;
        private Ellipse OrbGlow = null!;
        private Ellipse OuterRing = null!;
        private Ellipse InnerRing = null!;
        private Border ConnectedProtectionBadge = null!;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            Application.LoadComponent(this, new System.Uri("ms-appx:///src/Views/AuthenticatedHomePage.xaml"), ComponentResourceLocation.Application);
            LayoutRoot = (Grid)FindName("LayoutRoot");
            NarrowLayout = (VisualState)FindName("NarrowLayout");
            DesktopLayout = (VisualState)FindName("DesktopLayout");
            HeaderHost = (Grid)FindName("HeaderHost");
            ContentScrollViewer = (ScrollViewer)FindName("ContentScrollViewer");
            ContentHost = (Grid)FindName("ContentHost");
            ProtectionOrb = (Grid)FindName("ProtectionOrb");
            OrbScale = (ScaleTransform)FindName("OrbScale");
            OrbGlow = (Ellipse)FindName("OrbGlow");
            OuterRing = (Ellipse)FindName("OuterRing");
            InnerRing = (Ellipse)FindName("InnerRing");
            ConnectedProtectionBadge = (Border)FindName("ConnectedProtectionBadge");
            ProtectionOrb.Loaded += ProtectionOrb_Loaded;
        }
    }
}
