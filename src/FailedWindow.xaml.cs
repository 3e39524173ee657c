/*
 * A dialog that shows a failure message and closes on its button; ActivateMode swaps in the
 * activation heading and must be called before the dialog is shown.
 */
using System.Windows;

namespace QuaviNo
{
    public partial class FailedWindow : Window
    {
        public FailedWindow()
        {
            InitializeComponent();
        }

        public void ActivateMode()
        {
            HeadingText.Text = "Activation failed";
        }

        public void setMessage(string message)
        {
            MessageText.Text = message;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
