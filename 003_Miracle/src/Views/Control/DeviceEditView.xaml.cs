/*
 * Shows one device's image with an edit button and a remove button. Two bindable properties are
 * copied onto the inner image and remove button from OnPropertyChanged. The two click events pass
 * their handlers straight to the inner buttons that InitializeComponent creates, so the
 * constructor has to run before any handler is added.
 */
using System;
using System.Runtime.CompilerServices;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Miracle.Views.Control
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceEditView : ContentView
    {
        public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create("ImageSource", typeof(ImageSource), typeof(DeviceEditView));

        /// <summary>
        /// Defaults to true, so the remove button keeps the visibility its XAML gives it until this
        /// property is set to false.
        /// </summary>
        public static readonly BindableProperty IsRemoveButtonVisibleProperty = BindableProperty.Create("IsRemoveButtonVisible", typeof(bool), typeof(DeviceEditView), true);

        public ImageSource ImageSource
        {
            get => GetValue(ImageSourceProperty) as ImageSource;
            set => SetValue(ImageSourceProperty, value);
        }

        public bool IsRemoveButtonVisible
        {
            get => (bool)GetValue(IsRemoveButtonVisibleProperty);
            set => SetValue(IsRemoveButtonVisibleProperty, value);
        }

        /// <summary>
        /// Forwards the subscription to the inner button's Clicked, so the sender is the
        /// ImageButton, whose BindingContext is the row's device.
        /// </summary>
        public event EventHandler EditButton_Clicked
        {
            add => editButton.Clicked += value;
            remove => editButton.Clicked -= value;
        }

        /// <summary>
        /// Forwards the same way as EditButton_Clicked, so a handler still reaches the remove
        /// button while that button is hidden.
        /// </summary>
        public event EventHandler RemoveButton_Clicked
        {
            add => removeButton.Clicked += value;
            remove => removeButton.Clicked -= value;
        }

        /// <summary>
        /// Runs for every bindable property that changes, whether it was set in XAML, by code or
        /// through a binding, so the inner views follow each of these sources.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // Copies the bindable values onto the inner views, as DeviceView does.
            if (propertyName == "ImageSource")
            {
                image.Source = ImageSource;
            }
            else if (propertyName == "IsRemoveButtonVisible")
            {
                removeButton.IsVisible = IsRemoveButtonVisible;
            }
        }

        public DeviceEditView()
        {
            InitializeComponent();
        }
    }
}
