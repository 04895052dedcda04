/*
 * Asks the user for one line of text. The constructor shows the question and prefills the answer,
 * and ContentRendered selects and focuses the text so typing replaces the default; the caller
 * reads answer afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CyveTro
{
    //--------------------------------------------
    public partial class InputStringDialog : Window
    {
        //--------------------------------------------
        public InputStringDialog(string question, string defaultAnswer = "")
        {
            InitializeComponent();

            lbQuestion.Content = question;
            txtAnswer.Text = defaultAnswer;
        }

        //--------------------------------------------
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            txtAnswer.SelectAll();
            txtAnswer.Focus();
        }
        
        //--------------------------------------------
        public string answer {
            get {
                return txtAnswer.Text;
            }
        }

        //--------------------------------------------
        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }
    }
}
