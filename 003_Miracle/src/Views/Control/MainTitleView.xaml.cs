/*
 * Title bar view that passes menu and refresh handler subscriptions straight to its XAML buttons'
 * Clicked events and exposes the connected-device label as TitleLabel.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Miracle.Views.Control
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainTitleView : ContentView
    {
        public Label TitleLabel { get; private set; }

        public event System.EventHandler MenuButton_Clicked
        {
            add => menuButton.Clicked += value;
            remove => menuButton.Clicked -= value;
        }

        public event System.EventHandler RefreshButton_Clicked
        {
            add => refreshButton.Clicked += value;
            remove => refreshButton.Clicked -= value;
        }

        public MainTitleView()
        {
            InitializeComponent();
            // This must follow InitializeComponent, which is where connectedDeviceLabel gets
            // assigned; before that call it is still null.
            TitleLabel = connectedDeviceLabel;
        }
    }
}
