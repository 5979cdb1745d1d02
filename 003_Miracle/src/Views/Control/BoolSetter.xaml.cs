/*
 * Pairs a label with a switch: the bindable Text is copied into the label whenever it changes,
 * while Value and ValueChanged pass straight through to the switch, and Tapped flips it.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Miracle.Views.Control
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BoolSetter : ContentView
    {
        /// <summary>
        /// No default value is given, so Text starts null until something sets it.
        /// </summary>
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(BoolSetter));
        public string Text
        {
            get
            {
                return GetValue(TextProperty) as string;
            }
            set
            {
                SetValue(TextProperty, value);
            }
        }

        /// <summary>
        /// Has no backing field; the switch holds the state.
        /// </summary>
        public bool Value
        {
            get
            {
                return setterSwitch.IsToggled;
            }
            set
            {
                setterSwitch.IsToggled = value;
            }
        }

        /// <summary>
        /// Handlers attach directly to the switch's Toggled, so the sender they receive is the
        /// switch, not this view.
        /// </summary>
        public event EventHandler<ToggledEventArgs> ValueChanged
        {
            add
            {
                setterSwitch.Toggled += value;
            }
            remove
            {
                setterSwitch.Toggled -= value;
            }
        }

        public BoolSetter()
        {
            InitializeComponent();
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // SetValue on TextProperty raises this override with "Text", which keeps the label in
            // step.
            if (propertyName == nameof(Text))
            {
                label.Text = Text;
            }
        }

        void Tapped(object sender, EventArgs e)
        {
            // Changing IsToggled raises Toggled, so a tap also fires ValueChanged.
            setterSwitch.IsToggled = !setterSwitch.IsToggled;
        }
    }
}
