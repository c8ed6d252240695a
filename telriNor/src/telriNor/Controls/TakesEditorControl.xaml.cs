/*
 * Handles the context menu for takes on a timeline. Add and set-as-ROI clicks become routed events
 * raised on this control. Export clicks are forwarded through plain events, with the clicked clip
 * as sender. Delete and rename act directly on the clip found from the menu item.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using telriNor.CharacterAnimation;
using System.Windows.Controls.Primitives;

namespace telriNor.Controls {
	public partial class TakesEditorControl : UserControl {
		public TakesEditorControl() {
			InitializeComponent();
		}

		/// <summary>
		/// With Direct routing the event neither bubbles nor tunnels, so only handlers attached to
		/// this control through SetAsROI receive it.
		/// </summary>
		public static readonly RoutedEvent SetAsROIEvent = EventManager.RegisterRoutedEvent("SetAsROI", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(TakesEditorControl));  // 编号, 传输策略, 事件处理函数的类型, 

		public static readonly RoutedEvent AddTakeEvent = EventManager.RegisterRoutedEvent("AddTake", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(TakesEditorControl));
		

		
		#region events
		/// <summary>
		/// Each export event carries the clip as sender and null event args, and fires only if some
		/// handler is attached.
		/// </summary>
		public event EventHandler ExportTake;
		public event EventHandler ExportTake3DMAX;
		public event EventHandler ExportTakeMotionBuilder;
		public event EventHandler ExportTakeBlender;
		public event EventHandler ExportTakeIClone;
		public event EventHandler ExportTakeVideo;
		public event RoutedEventHandler SetAsROI {
			add { AddHandler(SetAsROIEvent, value); }
			remove { RemoveHandler(SetAsROIEvent, value); }
		} 
		public event RoutedEventHandler AddTake {
			add { AddHandler(AddTakeEvent, value); }
			remove { RemoveHandler(AddTakeEvent, value); }
		}
		/// <summary>
		/// The raised event carries no clip; its source is this control.
		/// </summary>
		private void addTake_Click(object sender, RoutedEventArgs e) {
			RoutedEventArgs arg = new RoutedEventArgs(AddTakeEvent, this);
			RaiseEvent(arg);
		}
		private void deleteTake_Click(object sender, RoutedEventArgs e) {
			// The clip under the menu is removed from the track it belongs to.
			var c = TimelineClipControl.GetClipFromMenuItem(e);
			var track = c.Parent;
			track.Remove(c);
		}
		private void exportTake_Click(object sender, RoutedEventArgs e) {
			if(ExportTake != null) {
				var c = TimelineClipControl.GetClipFromMenuItem(e);
				ExportTake(c, null);
			}
		}
		private void exportTake_3DMAX_Click(object sender, RoutedEventArgs e) {
			if(ExportTake3DMAX != null) {
				var c = TimelineClipControl.GetClipFromMenuItem(e);
				ExportTake3DMAX(c, null);
			}
		}
		private void exportTake_MotionBuilder(object sender, RoutedEventArgs e) {
			if(ExportTakeMotionBuilder != null) {
				var c = TimelineClipControl.GetClipFromMenuItem(e);
				ExportTakeMotionBuilder(c, null);
			}
		}
		private void exportTake_Blender(object sender, RoutedEventArgs e) {
			if(ExportTakeBlender != null) {
				var c = TimelineClipControl.GetClipFromMenuItem(e);
				ExportTakeBlender(c, null);
			}
		}

		private void exportTake_iCLone_Click(object sender, RoutedEventArgs e) {
			if(ExportTakeIClone != null) {
				var c = TimelineClipControl.GetClipFromMenuItem(e);
				ExportTakeIClone(c, null);
			}
		}
		private void exportTake_Video_Click(object sender, RoutedEventArgs e) {
			if(ExportTakeVideo != null) {
				var c = TimelineClipControl.GetClipFromMenuItem(e);
				ExportTakeVideo(c, null);
			}
		}
		private void RenameTake_Click(object sender, RoutedEventArgs e) {
			var c = TimelineClipControl.GetClipFromMenuItem(e);
			// On cancel the dialog returns the old description, so the assignment leaves the name
			// unchanged.
			c.Description = TakeRenameDialog.ShowRenameDialog(c.Description);
		}
		private void setROI_Click(object sender, RoutedEventArgs e) {
			// For a menu click, the raised event's source becomes the grandparent of the element
			// the context menu was opened on. For any other origin, the original sender is kept.
			if(e.OriginalSource is MenuItem) {                                  // 非空
				var theMenu = ItemsControl.ItemsControlFromItemContainer((DependencyObject)e.OriginalSource) as ContextMenu;  // 获取菜单自身
				sender = ((theMenu.PlacementTarget as FrameworkElement).Parent as FrameworkElement).Parent;  // 获取菜单目标的祖父元素
			}
			RoutedEventArgs arg = new RoutedEventArgs(SetAsROIEvent, sender);
			RaiseEvent(arg);  // 引发事件
		}
		#endregion
	}
}
