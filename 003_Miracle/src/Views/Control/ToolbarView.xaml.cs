/*
 * Adds styled buttons to a toolbar at run time and exposes the Clicked events of devicePageButton
 * and settingPageButton as its own events. Each AddButton call makes the first row of mainGrid
 * taller, puts the button in the next row of buttonGrid and adds a star-sized row to mainGrid.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Miracle.Views.Control
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ToolbarView : ContentView
    {
        public ToolbarView()
        {
            InitializeComponent();
        }

        public void AddButton(string name,EventHandler clicked)
        {
            var newButton = new Button()
            {
                Text = name
            };
            // If no Style is stored under this key, the as-cast yields null and the button keeps
            // its default look.
            Application.Current.Resources.TryGetValue("ButtonStyle", out var newStyle);
            newButton.Style = newStyle as Style;
            newButton.Clicked += clicked;

            newButton.FontSize = Device.GetNamedSize(NamedSize.Body, newButton);

            // The sum becomes an absolute height, so a first row of 50 grows to 100.
            mainGrid.RowDefinitions[0].Height = mainGrid.RowDefinitions[0].Height.Value + 50;

            // The child count before adding is the new row index: the first button gets row 0, the
            // second row 1.
            Grid.SetRow(newButton,buttonGrid.Children.Count);

            mainGrid.RowDefinitions.Add( new RowDefinition { Height = new GridLength(1, GridUnitType.Star) } );

            buttonGrid.Children.Add(newButton);
        }

        public event EventHandler DevicePageButton_Clicked
        {
            add => devicePageButton.Clicked += value;
            remove => devicePageButton.Clicked -= value;
        }

        public event EventHandler SettingPageButton_Clicked
        {
            add => settingPageButton.Clicked += value;
            remove => settingPageButton.Clicked -= value;
        }

        private void VisibleFalse(object sender, EventArgs e)
        {
            if (sender is Button)
            {
                // When a button sent the event, the calling thread waits 50 ms before the view
                // hides.
                Task.Delay(50).Wait();
            }

            IsVisible = false;
        }
    }
}
