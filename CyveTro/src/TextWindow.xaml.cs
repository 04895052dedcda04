/*
 * Shows a title and a body of text given through set.
 */
using System.Windows;

namespace CyveTro {
  public partial class TextWindow : Window {
    public TextWindow() {
      // Builds tbContent from the markup, which set relies on.
      InitializeComponent();
    }
    public void set(string title, string content) {
      Title= title;
      tbContent.Text= content;
    }
  }
}
