/*
 * A non-modal window shows a status message and an animation while a supplied action runs after
 * the window loads, and then closes itself. With a debugger attached, the action runs
 * asynchronously and the close is marshalled back to the UI thread; otherwise the action runs
 * synchronously on the UI thread.
 */
namespace telriNor.License.UI
{
    using System;
    using System.Windows;
    using System.Windows.Threading;

    /// <summary>
    /// Interaction logic for LongActionInformer.xaml
    /// </summary>
    sealed partial class LongActionInformer : Window
    {
        public LongActionInformer()
        {
            InitializeComponent();
        }

        private Action Action;

        private void OnTick(object o, EventArgs e)
        {
            Close();
        }

        internal static void ShowLongAction(Action action, string message)
        {
            var wnd = new LongActionInformer();
            // The action must be assigned before Show, because the Loaded handler that runs it
            // fires after the window is shown.
            wnd.Action = action;
            wnd.StatusText.Text = message;
            wnd.Show();
        }

        private void OnExecuteAction(IAsyncResult o)
        {
            // This callback runs on a worker thread, so stopping the animation and closing the
            // window must go through the dispatcher.
            Dispatcher.Invoke(delegate
            {
                Carousel.Stop();
                Close();
            });
        }

        private void OnLoaded(object o, RoutedEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                Action.BeginInvoke(OnExecuteAction, this);
            }
            else
            {
                this.Action.Invoke();
                Carousel.Stop();
                Close();
            }
        }

        private void StopCarouselAndClose()
        {
            Carousel.Stop();
            Close();
        }
    }
}
