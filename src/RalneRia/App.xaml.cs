/*
 * Application class whose key handler makes the Return key in a text box move keyboard focus to
 * the next element in tab order, so Enter behaves like Tab.
 */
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

        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                TextBox tb = sender as TextBox;
                tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));                          
            }
        }
    }
    
}
