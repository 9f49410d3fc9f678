using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace RalneRia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {

        private void OnKeyDownHandler(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                System.Windows.Controls.TextBox tb = sender as System.Windows.Controls.TextBox;
                tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));                          
            }
        }
    }
    
}
