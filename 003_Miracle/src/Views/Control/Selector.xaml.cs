/*
 * Shows a label beside a picker. Text and ItemsSource are bindable properties, and
 * OnPropertyChanged copies their changes onto the label and the picker. SelectedItem and the
 * SelectedIndexChanged event pass straight through to the picker and keep no state of their own.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Miracle.Views.Control
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Selector : ContentView
    {
        /// <summary>
        /// Two-way by default, so a bound view model receives any value written back into Text.
        /// </summary>
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text),
            typeof(string), typeof(Selector), null, defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource),
            typeof(IList), typeof(Selector), null, defaultBindingMode: BindingMode.TwoWay);

        public Selector()
        {
            InitializeComponent();
        }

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
        /// Not backed by a bindable property; reads and writes go directly to the picker.
        /// </summary>
        public object SelectedItem
        {
            get
            {
                return picker.SelectedItem;
            }
            set
            {
                picker.SelectedItem = value;
            }
        }

        public IList ItemsSource
        {
            get
            {
                return GetValue(ItemsSourceProperty) as IList;
            }
            set
            {
                SetValue(ItemsSourceProperty, value);
            }
        }

        /// <summary>
        /// Handlers are attached to the picker itself, so the sender they receive is the picker,
        /// not this Selector.
        /// </summary>
        public event EventHandler SelectedIndexChanged
        {
            add
            {
                picker.SelectedIndexChanged += value;
            }
            remove
            {
                picker.SelectedIndexChanged -= value;
            }
        }

        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            switch (propertyName)
            {
                // Setter calls and binding updates both go through SetValue and raise this
                // notification, so both reach the label and the picker.
                case nameof(Text):
                    label.Text = Text;
                    break;
                case nameof(ItemsSource):
                    picker.ItemsSource = ItemsSource;
                    break;
            }
        }
    }
}
