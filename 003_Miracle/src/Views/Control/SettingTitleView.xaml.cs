/*
 * A settings title bar view that lets its host handle the back button's Clicked event without
 * reaching into the XAML-defined button.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Miracle.Views.Control
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingTitleView : ContentView
    {
        public SettingTitleView() : base()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handlers attach straight to backButton.Clicked, so the sender they receive is the
        /// button, not this view.
        /// </summary>
        public event EventHandler BackButton_Clicked
        {
            add
            {
                backButton.Clicked += value;
            }
            remove
            {
                backButton.Clicked -= value;
            }
        }
    }
}
