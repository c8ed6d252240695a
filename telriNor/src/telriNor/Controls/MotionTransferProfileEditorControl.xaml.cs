/*
 * Exposes the bone pair of the selected profile row as two bindable dependency properties.
 * Selecting a list row copies its source bone and chosen target bone into them. Changing a row's
 * combo box first invokes the ProfileChanged callback and then refreshes the target bone name.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using telriNor.CharacterAnimation;
namespace telriNor.Controls {
	public partial class MotionTransferProfileEditorControl : UserControl {
		public MotionTransferProfileEditorControl() {
			InitializeComponent();
		}

		/// <summary>
		/// This is a plain delegate field, not an event, and it is invoked only when it is
		/// non-null.
		/// </summary>
		public Action ProfileChanged;
		public static readonly DependencyProperty SelectedSourceBoneNameProperty = DependencyProperty.Register("SelectedSourceBoneName", typeof(string), typeof(MotionTransferProfileEditorControl));
		public static readonly DependencyProperty SelectedTargetBoneNameProperty = DependencyProperty.Register("SelectedTargetBoneName", typeof(string), typeof(MotionTransferProfileEditorControl));
		public string SelectedSourceBoneName {
			get { return (string)GetValue(SelectedSourceBoneNameProperty); }
			set { SetValue(SelectedSourceBoneNameProperty, value); }
		}
		public string SelectedTargetBoneName {
			get { return (string)GetValue(SelectedTargetBoneNameProperty); }
			set { SetValue(SelectedTargetBoneNameProperty, value); }
		}
		private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			if(ProfileChanged != null) {
				ProfileChanged();
			}
			var prof = this.listView.SelectedItem as MotionTransferProfileItem;
			// A negative TargetBoneIndex means no target is chosen, so the name becomes null
			// instead of indexing TargetBones.
			SelectedTargetBoneName = prof == null || prof.TargetBoneIndex < 0 ? null : prof.TargetBones[prof.TargetBoneIndex];
		}
		private void listView_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			var prof = this.listView.SelectedItem as MotionTransferProfileItem;
			SelectedSourceBoneName = prof == null ? null : prof.SourceBone;
			SelectedTargetBoneName = prof == null || prof.TargetBoneIndex < 0 ? null : prof.TargetBones[prof.TargetBoneIndex];
		}
	}
}
