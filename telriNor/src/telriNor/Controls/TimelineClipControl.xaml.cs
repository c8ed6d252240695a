/*
 * Draws one timeline clip as a bar whose left edge and width are scaled from begin and end times
 * against the parent duration, and lets the user move the whole bar or drag either edge with the
 * mouse. Each drag starts on a mouse-down that records the pointer position and clones the bound
 * TimelineClip, so every move event computes its offset from that snapshot rather than adding up
 * small steps. A mouse-up releases capture, detaches the move handler and ends the clip's edit.
 * Edits reach the clip through its BeginTime setter or its NotifyAboutLeftMoved and
 * NotifyAboutRightMoved methods, and the dependency properties bound back to that clip drive the
 * repositioning.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Serialization;
using telriNor.CharacterAnimation;
using Microsoft.Win32;

namespace telriNor.Controls
{
  public sealed partial class TimelineClipControl : UserControl
  {
    /// <summary>
    /// Pointer position, in this control's coordinates, at the mouse-down that started the current
    /// drag; every drag offset is measured from it.
    /// </summary>
    Point m_startPoint;
    /// <summary>
    /// Clone of the bound clip taken at mouse-down; move handlers add the drag offset to its times,
    /// so results don't compound across mouse-move events.
    /// </summary>
    TimelineClip m_draggedClip = new TimelineClip();

    public TimelineClipControl()
    {
      InitializeComponent();
    }

    #region Properties

    public static readonly DependencyProperty BeginTimeProperty =
      DependencyProperty.Register("BeginTime", typeof(TimeSpan), typeof(TimelineClipControl),
      new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsParentMeasure, OnBeginTimeChanged));

    /// <summary>
    /// Registered under the name EndTime and bound to the clip's EndTime, so UpdateSize treats its
    /// value as an end time and subtracts BeginTime from it to get the bar's length.
    /// </summary>
    public static readonly DependencyProperty DurationProperty =
      DependencyProperty.Register("EndTime", typeof(TimeSpan), typeof(TimelineClipControl),
      new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsParentMeasure, OnEndTimeChanged));

    /// <summary>
    /// Defaults to one second; it is the time span that ActualWidth represents when converting
    /// between seconds and pixels.
    /// </summary>
    public static readonly DependencyProperty ParentDurationProperty =
      DependencyProperty.Register("ParentDuration", typeof(TimeSpan), typeof(TimelineClipControl),
      new FrameworkPropertyMetadata(TimeSpan.FromSeconds(1), FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange, OnParentDurationChanged));

    /// <summary>
    /// On change the menu is forwarded to ClipGrid's ContextMenu, not to this control's own.
    /// </summary>
    public static readonly DependencyProperty ClipContextMenuProperty =
   DependencyProperty.Register("MyContextMenu", typeof(ContextMenu), typeof(TimelineClipControl),
           new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.None, OnMyContextMenuChanged));

    /// <summary>
    /// Direct routing means only handlers attached to this control itself receive it, through
    /// AddClipActivatedHandler; it is raised on a double-click of the body.
    /// </summary>
    public static readonly RoutedEvent ClipActivatedEvent = EventManager.RegisterRoutedEvent(StringLookup.LoadString(-1634238366), RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(TimelineClipControl));

    public Brush GetPanelBrush()
    {
      return ClipPanel.Background;
    }

    public void SetPanelBrush(Brush value)
    {
      ClipPanel.Background = value;
    }

    public TimeSpan GetBeginTime()
    {
      return (TimeSpan)GetValue(BeginTimeProperty);
    }

    public void SetBeginTime(TimeSpan value)
    {
      SetValue(BeginTimeProperty, value);
    }

    public TimeSpan GetDuration()
    {
      return (TimeSpan)GetValue(DurationProperty);
    }

    public void SetDuration(TimeSpan value)
    {
      SetValue(DurationProperty, value);
    }

    public TimeSpan GetParentDuration()
    {
      return (TimeSpan)GetValue(ParentDurationProperty);
    }

    public void SetParentDuration(TimeSpan value)
    {
      SetValue(ParentDurationProperty, value);
    }

    public ContextMenu GetContextMenu()
    {
      return (ContextMenu)GetValue(ClipContextMenuProperty);
    }

    public void SetContextMenu(ContextMenu value)
    {
      SetValue(ClipContextMenuProperty, value);
    }

    private static void OnMyContextMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var me = d as TimelineClipControl;
      me.ClipGrid.ContextMenu = me.GetContextMenu();
    }

    #endregion Properties

    /// <summary>
    /// Brackets every drag: it is called after capture starts, and FinishEditing is called from the
    /// matching mouse-up.
    /// </summary>
    protected void BeginEditing()
    {
      if (this.DataContext != null)
      {
        TimelineClip clip = this.DataContext as TimelineClip;
        clip.StartEditing();
      }
    }

    protected void FinishEditing()
    {
      if (this.DataContext != null)
      {
        TimelineClip clip = this.DataContext as TimelineClip;
        clip.FinishEditing();
      }
    }

    #region GrabAndLeftMove

    /// <summary>
    /// Converts horizontal pointer movement since m_startPoint into time as ParentDuration × pixels
    /// ÷ ActualWidth; for example, with a 10 s parent and a 500 px width, a 50 px drag gives 1 s.
    /// Holding either Shift key divides the movement by ten, so the same drag gives 0.1 s. All
    /// three drag handlers use it.
    /// </summary>
    private TimeSpan CalcMoveOffsetLeft()
    {
      Point position = Mouse.GetPosition(this);

      double deltaX = position.X - this.m_startPoint.X;

      if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
      {
        deltaX = deltaX / 10.0;
      }

      double val = ((GetParentDuration().TotalSeconds * deltaX) / ActualWidth);

      TimeSpan offset = TimeSpan.FromSeconds(val);

      return offset;
    }

    /// <summary>
    /// Acts only while the body holds capture, so a mouse-up that did not end a body drag is
    /// ignored.
    /// </summary>
    private void MoveLeft_MouseUp(object sender, MouseButtonEventArgs e)
    {
      if (!BodyRectangle.IsMouseCaptured)
        return;

      BodyRectangle.ReleaseMouseCapture();
      BodyRectangle.PreviewMouseMove -= new MouseEventHandler(HandleMoveLeft);
      FinishEditing();
    }

    /// <summary>
    /// Moves the whole clip by the drag offset. The begin is clamped at zero, and when the end
    /// would reach ParentDuration the clip is placed to end exactly there. Only BeginTime is set,
    /// so the clip keeps its duration.
    /// </summary>
    private void HandleMoveLeft(object sender, MouseEventArgs args)
    {
      TimeSpan offset = CalcMoveOffsetLeft();

      TimeSpan newBeginTime = this.m_draggedClip.BeginTime + offset;

      TimeSpan newEndTime = this.m_draggedClip.EndTime + offset;

      TimelineClip timelineClip = this.DataContext as TimelineClip;

      if (newBeginTime < TimeSpan.Zero)
      {
        newBeginTime = TimeSpan.Zero;
      }

      if (newEndTime >= timelineClip.ParentDuration)
      {
        newBeginTime = timelineClip.ParentDuration - timelineClip.Duration;
      }

      timelineClip.BeginTime = newBeginTime;
    }

    /// <summary>
    /// Left edge in pixels is ActualWidth × BeginTime ÷ scale, where scale is ParentDuration but at
    /// least one frame, so a zero parent duration doesn't divide by zero; for example, width 500,
    /// begin 2 s and parent 10 s give 100 px.
    /// </summary>
    void UpdatePosition()
    {
      TimelineClip timelineClip = this.DataContext as TimelineClip;
      if (timelineClip == null)
        return;
      TimeSpan frameTime = timelineClip.TimePerFrame;

      double maximum = Math.Max(GetParentDuration().TotalSeconds, frameTime.TotalSeconds);

      var left = ((this.ActualWidth * GetBeginTime().TotalSeconds) / maximum);
      Canvas.SetLeft(ClipGrid, left);
    }

    /// <summary>
    /// A new begin time changes both the left edge and the width, since the width is end minus
    /// begin.
    /// </summary>
    private static void OnBeginTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var c = d as TimelineClipControl;
      c.UpdatePosition();
      c.UpdateSize();
    }

    #endregion GrabAndLeftMove

    #region RightDragging

    /// <summary>
    /// Width is ActualWidth × (end − begin) ÷ the same scale that UpdatePosition uses, with a
    /// negative span treated as zero; for example, begin 2 s and end 5 s on a 10 s, 500 px track
    /// give 150 px.
    /// </summary>
    void UpdateSize()
    {
      TimelineClip timelineClip = this.DataContext as TimelineClip;
      if (timelineClip == null)
        return;
      TimeSpan frameTime = timelineClip.TimePerFrame;

      double maximum = Math.Max(GetParentDuration().TotalSeconds, frameTime.TotalSeconds);

      var clippedDuration = Math.Max((GetDuration() - GetBeginTime()).TotalSeconds, 0); //0 or smaller makes no sense

      var width = ((this.ActualWidth * clippedDuration) / maximum);
      ClipGrid.Width = width;
    }

    private static void OnEndTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var c = d as TimelineClipControl;
      c.UpdateSize();
    }

    private static void OnParentDurationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var c = d as TimelineClipControl;
      c.UpdatePosition();
      c.UpdateSize();
    }

    /// <summary>
    /// A double-click moves the begin frame to the frame returned by CallbackForCurrentFrame,
    /// ignoring negative results, and is marked handled so no drag starts. A single press captures
    /// LeftHandle and routes its moves to HandleLeftDragging.
    /// </summary>
    private void PositionRectControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (e.ClickCount == 2)
      {
        TimelineClip clip = (TimelineClip)this.DataContext;
        if (clip.CallbackForCurrentFrame != null)
        {
          int newbegin = clip.CallbackForCurrentFrame();
          if (newbegin >= 0)
            clip.SetBeginFrame(newbegin);
        }
        e.Handled = true;
        return;
      }

      //store offsets, captures moves
      this.m_startPoint = Mouse.GetPosition(this);
      // The snapshot is taken before the move handler is attached, so the first move event already
      // has a baseline.
      this.m_draggedClip = (this.DataContext as TimelineClip).Clone();

      LeftHandle.CaptureMouse();
      LeftHandle.PreviewMouseMove += new MouseEventHandler(HandleLeftDragging);

      BeginEditing();
    }

    // Release the mouse capture and stop drag operation.
    private void Rect_MouseUp(object sender, MouseButtonEventArgs e)
    {
      // Ignores mouse-ups when no LeftHandle drag is in progress.
      if (!LeftHandle.IsMouseCaptured)
        return;

      LeftHandle.ReleaseMouseCapture();
      LeftHandle.PreviewMouseMove -= new MouseEventHandler(HandleLeftDragging);
      FinishEditing();
    }

    /// <summary>
    /// Drags the end edge. The raw end goes through the clip's OnSnap, with false where the
    /// begin-edge handler passes true, and the offset is recomputed from the snapped end so the
    /// duration follows the snap. The duration is then kept at least one frame, and if the end
    /// reaches ParentDuration it is cut to ParentDuration minus the current BeginTime. For example,
    /// a dragged end of 5 s with an offset of +1 s snapped to 6 s adds 1 s to the duration.
    /// </summary>
    private void HandleRightDragging(object sender, MouseEventArgs args)
    {
      TimeSpan offset = CalcMoveOffsetLeft();

      TimeSpan newDuration = this.m_draggedClip.Duration + offset;

      TimeSpan newEndTime = this.m_draggedClip.EndTime + offset;

      TimelineClip timelineClip = this.DataContext as TimelineClip;

      newEndTime = timelineClip.OnSnap(timelineClip, false, newEndTime);

      offset = newEndTime - m_draggedClip.EndTime;

      newDuration = this.m_draggedClip.Duration + offset;

      if (newDuration < GetMinimumDuration())
      {
        newDuration = GetMinimumDuration();
      }

      if (newEndTime >= timelineClip.ParentDuration)
      {
        newDuration = timelineClip.ParentDuration - timelineClip.BeginTime;
      }

      timelineClip.NotifyAboutRightMoved(newDuration);
    }

    #endregion RightDragging

    #region LeftDragging

    /// <summary>
    /// Mirrors the begin-edge press: a double-click sets the end frame from
    /// CallbackForCurrentFrame, and a single press captures RightHandle and routes its moves to
    /// HandleRightDragging.
    /// </summary>
    private void PositionRectControl_MouseLeftButtonDown_left(object sender, MouseButtonEventArgs e)
    {
      if (e.ClickCount == 2)
      {
        TimelineClip clip = (TimelineClip)this.DataContext;
        if (clip.CallbackForCurrentFrame != null)
        {
          int newend = clip.CallbackForCurrentFrame();
          if (newend >= 0)
            clip.SetEndFrame(newend);
        }
        e.Handled = true;
        return;
      }

      //store offsets, captures moves
      this.m_startPoint = Mouse.GetPosition(this);
      this.m_draggedClip = (this.DataContext as TimelineClip).Clone();

      RightHandle.CaptureMouse();
      RightHandle.PreviewMouseMove += new MouseEventHandler(HandleRightDragging);

      BeginEditing();
    }

    // Release the mouse capture and stop drag operation.
    private void Rect_MouseUp_left(object sender, MouseButtonEventArgs e)
    {
      if (!RightHandle.IsMouseCaptured)
        return;

      RightHandle.ReleaseMouseCapture();
      RightHandle.PreviewMouseMove -= new MouseEventHandler(HandleRightDragging);
      FinishEditing();
    }

    /// <summary>
    /// Returns one frame of the bound clip, or a fixed fallback of about 33 ms when there is no
    /// clip; edge drags never shrink a clip below this.
    /// </summary>
    protected TimeSpan GetMinimumDuration()
    {
      TimelineClip timelineClip = this.DataContext as TimelineClip;

      if (timelineClip != null)
      {
        return timelineClip.TimePerFrame;
      }
      return TimeSpan.FromSeconds(0.03333333333333333333333333333333);
    }

    /// <summary>
    /// Drags the begin edge while keeping the end fixed: the new begin is reported together with
    /// the duration reduced by the same offset. A snapped begin later than EndTime minus one frame
    /// stops one frame before the dragged end, and a negative begin clamps to zero. For example,
    /// begin 2 s, duration 3 s and offset +0.5 s report begin 2.5 s and duration 2.5 s.
    /// </summary>
    private void HandleLeftDragging(object sender, MouseEventArgs args)
    {
      TimelineClip timelineClip = this.DataContext as TimelineClip;

      TimeSpan offset = CalcMoveOffsetLeft();

      TimeSpan newBeginTime = this.m_draggedClip.BeginTime + offset;

      newBeginTime = timelineClip.OnSnap(timelineClip, true, newBeginTime);

      offset = newBeginTime - m_draggedClip.BeginTime;

      if ((newBeginTime > timelineClip.EndTime - GetMinimumDuration()))
      {
        offset = m_draggedClip.Duration - GetMinimumDuration();
      }

      // This check comes second, so a begin below zero wins over the minimum-duration clamp.
      if ((newBeginTime < TimeSpan.Zero))
      {
        offset = -m_draggedClip.BeginTime;
      }

      timelineClip.NotifyAboutLeftMoved(m_draggedClip.BeginTime + offset, m_draggedClip.Duration - offset);
    }

    #endregion LeftDragging

    /// <summary>
    /// On the body, a double-click raises ClipActivated instead of starting a move. A single press
    /// captures BodyRectangle and routes its moves to HandleMoveLeft.
    /// </summary>
    private void PositionRectControl_MouseLeftButtonDown_Center(object sender, MouseButtonEventArgs e)
    {
      if (e.ClickCount == 2)
      {
        RaiseClipActivated();
        e.Handled = true;
        return;
      }

      //store offsets, captures moves
      this.m_startPoint = Mouse.GetPosition(this);
      this.m_draggedClip = (this.DataContext as TimelineClip).Clone();

      BodyRectangle.CaptureMouse();
      BodyRectangle.PreviewMouseMove += new MouseEventHandler(HandleMoveLeft);

      BeginEditing();
    }

    /// <summary>
    /// Rebinds the three time properties to BeginTime, EndTime and ParentDuration of the object in
    /// e.NewValue, set as the explicit Source, so the bar follows whichever clip is assigned.
    /// </summary>
    private void DataContext_NotifyAboutLeftMoved(object sender, DependencyPropertyChangedEventArgs e)
    {
      Binding binding = new Binding("BeginTime");
      binding.Source = e.NewValue;
      SetBinding(BeginTimeProperty, binding);

      binding = new Binding("EndTime");
      binding.Source = e.NewValue;
      SetBinding(DurationProperty, binding);

      binding = new Binding("ParentDuration");
      binding.Source = e.NewValue;
      SetBinding(ParentDurationProperty, binding);
    }

    /// <summary>
    /// Pixel positions scale with ActualWidth, so a resize has to recompute both the left edge and
    /// the width.
    /// </summary>
    private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      this.UpdatePosition();
      this.UpdateSize();
    }

    /// <summary>
    /// Finds the clip for a context-menu command by going from the clicked MenuItem to its
    /// ContextMenu, then from the menu's PlacementTarget up two Parent levels, and reading that
    /// element's DataContext. The direct casts throw if the element nesting differs, and the result
    /// is null if that DataContext is not a TimelineClip.
    /// </summary>
    public static TimelineClip GetClipFromMenuItem(RoutedEventArgs e)
    {
      ContextMenu contextMenu = (ContextMenu)ItemsControl.ItemsControlFromItemContainer((MenuItem)e.OriginalSource);
      FrameworkElement placementTarget = (FrameworkElement)((FrameworkElement)((FrameworkElement)contextMenu.PlacementTarget).Parent).Parent;
      TimelineClip timelineClip = placementTarget.DataContext as TimelineClip;

      return timelineClip;
    }

    public void AddClipActivatedHandler(RoutedEventHandler handler)
    {
      this.AddHandler(ClipActivatedEvent, handler);
    }

    public void RemoveClipActivatedHandler(RoutedEventHandler handler)
    {
      this.RemoveHandler(ClipActivatedEvent, handler);
    }

    private void RaiseClipActivated()
    {
      RaiseEvent(new RoutedEventArgs(ClipActivatedEvent, this));
    }
  }
}
