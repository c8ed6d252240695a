/*
 * Base control that opens a navigated link's address through the shell instead of navigating in
 * place.
 */
using System;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;

internal class HyperlinkControl : UserControl {
  protected void HandleRequestNavigate(object sender, RequestNavigateEventArgs e) {
    string uri = e.Uri.ToString();
    // Any launch failure is swallowed, and the event is marked handled either way.
    try {
      Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
    }
    catch (Exception) {
    }
    e.Handled = true;
  }
}
