/*
 * Title bar control that exposes clicks on its back, edit and scan buttons as public events
 * without exposing the buttons themselves.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Miracle.Views.Control {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceTitleView : ContentView {
        public DeviceTitleView () {
            // Creates the named buttons from the XAML that the event accessors below depend on.
            InitializeComponent();
        }

        /// <summary>
        /// Handlers attach straight to the button's Clicked, so the sender they receive is the
        /// button, not this view.
        /// </summary>
        public event EventHandler BackButton_Clicked {
            add {
                this.backButton.Clicked += value;
            }
            remove {
                this.backButton.Clicked -= value;
            }
        }

        public event EventHandler EditButton_Clicked {
            add {
                this.editButton.Clicked += value;
            }
            remove {
                this.editButton.Clicked -= value;
            }
        }

        public event EventHandler ScanButton_Clicked {
            add {
                this.scanButton.Clicked += value;
            }
            remove {
                this.scanButton.Clicked -= value;
            }
        }
    }
}
