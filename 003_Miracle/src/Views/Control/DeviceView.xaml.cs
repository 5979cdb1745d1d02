/*
 * A reusable view exposes a bindable ImageSource property and copies each new value into the image
 * element from its XAML, so bindings on the property reach the displayed picture.
 */
using System.Runtime.CompilerServices;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Miracle.Views.Control
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceView : ContentView
    {
        public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create("ImageSource", typeof(ImageSource), typeof(DeviceView));


        public ImageSource ImageSource
        {
            get => GetValue(ImageSourceProperty) as ImageSource;
            set => SetValue(ImageSourceProperty, value);
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // This name must match the one registered on ImageSourceProperty; otherwise changes
            // would never reach the image.
            if (propertyName == "ImageSource")
            {
                image.Source = ImageSource;
            }
        }

        public DeviceView()
        {
            InitializeComponent();
        }
    }
}
