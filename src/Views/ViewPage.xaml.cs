/*
 * Code-behind that filters input on the view page: date pickers reject every key except Tab, and
 * number-only text boxes accept digits alone, whether typed or pasted.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PstSplit.Views
{
    public partial class ViewPage : UserControl
    {
        public ViewPage()
        {
            InitializeComponent();
        }



        private void DatePicker_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Tab still passes so focus can leave the picker.
            if (e.Key != Key.Tab)
            {
                e.Handled = true;
            }
        }



        private void NumberOnlyTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Empty composition text also fails the pattern and is blocked.
            e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$");
        }

        private void NumberOnlyTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string pastedText = (string)e.DataObject.GetData(typeof(string));

                if (!Regex.IsMatch(pastedText, "^[0-9]+$"))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                // Non-text clipboard data is refused as well.
                e.CancelCommand();
            }
        }
    }
}
