/*
 * A content view that exposes an OkButtonClicked event, passing each subscription straight through
 * to its okButton control.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Miracle.Views.Control
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceEditTitleView : ContentView
    {
        public DeviceEditTitleView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handlers are attached to okButton itself, so the sender they receive is the button
        /// rather than this view.
        /// </summary>
        public event EventHandler OkButtonClicked
        {
            add { okButton.Clicked += value; }
            remove { okButton.Clicked -= value; }
        }
    }
}
