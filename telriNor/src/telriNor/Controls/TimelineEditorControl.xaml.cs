/*
 * Keeps a collection of timeline tracks as the control's DataContext, where the XAML bindings can
 * show them, and appends a new named track each time the add button is clicked.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using telriNor.CharacterAnimation;


namespace telriNor.Controls
{
    public sealed partial class TimelineEditorControl : UserControl
    {
        public TimelineEditorControl()
        {
            InitializeComponent();
            DataContext = new ObservableCollection<TimelineTrack>();
        }

        public ObservableCollection<TimelineTrack> Tracks
        {
            get
            {
                return this.DataContext as ObservableCollection<TimelineTrack>;
            }
            set
            {
                this.DataContext = value;
            }
        }

        void addTrack_Click(object sender, RoutedEventArgs e)
        {
            var track = new TimelineTrack();
            // The name uses the count before adding, so an empty list yields Track0, then Track1.
            track.Name = "Track" + Tracks.Count;
            Tracks.Add(track);
        }
    }

}
