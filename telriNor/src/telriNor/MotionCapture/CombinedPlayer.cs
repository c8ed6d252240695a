/*
 * Presents one media player over two sources: a character animation player that always exists and
 * a video player that exists only after a supported file is opened. The field currentVideoPlayer
 * selects which source receives playback, seeking and frame queries, and events from either source
 * are forwarded only while that source is the selected one. When video drives playback, each time
 * update turns the video frame into a time and poses the character from the animation player at
 * that time. A nested fixed-frame mode holds a frame for editing without moving playback, then
 * seeks back to it when the outermost mode ends.
 */
using System;
using System.ComponentModel;
using System.Linq;
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework.Graphics;
using System.Windows.Threading;
using telriNor.Video;

namespace telriNor.MotionCapture
{
	public class CombinedPlayer : BasicMediaPlayer
	{
		/// <summary>
		/// The source that currently drives the player; it starts as nullVideoPlayer, becomes
		/// videoPlayer while a video is open, and returns to nullVideoPlayer on detach.
		/// </summary>
		private IVideoPlayer currentVideoPlayer;
		private IVideoSource videoPlayer;
		private readonly CharacterAnimationPlayer nullVideoPlayer;
		private readonly Character3D character;
		private readonly Dispatcher dispatcher;
		private readonly GraphicsDevice graphicsDevice;
		/// <summary>
		/// Nesting depth of fixed-frame mode; fixedCurrentFrameAtEnter holds the frame captured on
		/// the first enter and is only read while this depth is positive.
		/// </summary>
		private int fixedCurrentFrameEnterCount;
		private int fixedCurrentFrameAtEnter;

		public CombinedPlayer( Character3D character, GraphicsDevice graphicsDevice, Dispatcher dispatcher )
		{
			this.character = character;
			this.graphicsDevice = graphicsDevice;
			this.dispatcher = dispatcher;

			this.nullVideoPlayer = new CharacterAnimationPlayer( character );
			// Forwards notifications only while the animation player is selected; a change to the
			// looked-up property name also raises Position, because Position is derived from frame
			// values.
			this.nullVideoPlayer.PropertyChanged += delegate( object sender, PropertyChangedEventArgs e )
			{
				if( sender == currentVideoPlayer )
				{
					OnPropertyChanged( e.PropertyName );
					if( e.PropertyName == StringLookup.LoadString( -1634229657 ) )
						OnPropertyChanged( "Position" );
				}
			};
			this.nullVideoPlayer.CurrentTimeInvalidated += new EventHandler( NullVideoPlayer_CurrentTimeInvalidated );

			this.currentVideoPlayer = this.nullVideoPlayer;
		}

		protected IVideoSource GetVideoPlayer()
		{
			return videoPlayer;
		}

		protected CharacterAnimationPlayer GetAnimationPlayer()
		{
			return nullVideoPlayer;
		}

		public Character3D Character3D
		{
			get { return character; }
		}

		public Microsoft.Xna.Framework.Graphics.Texture2D[] VideoTexture
		{
			get { return this.videoPlayer == null ? null : this.videoPlayer.PrimaryVideoTextures; }
		}

		public Dispatcher Dispatcher
		{
			get { return dispatcher; }
		}

		public GraphicsDevice GraphicsDevice
		{
			get { return graphicsDevice; }
		}

		public override bool SupportsAccurateSeeking
		{
			get
			{
				if( this.currentVideoPlayer == null )
					return false;
				return this.currentVideoPlayer.SupportsAccurateSeeking;
			}
		}

		public VideoLayout VideoLayout
		{
			get
			{
				if( this.videoPlayer == null )
					return VideoLayout.Dummy;

				return this.videoPlayer.VideoLayout;
			}
		}

		/// <summary>
		/// Both time handlers ignore a source that is not selected, so a detached or inactive
		/// player cannot trigger a repose or a notification.
		/// </summary>
		private void Video_CurrentTimeInvalidated( object sender, EventArgs e )
		{
			if( sender == this.currentVideoPlayer )
				this.OnCurrentTimeInvalidated();
		}

		private void NullVideoPlayer_CurrentTimeInvalidated( object sender, EventArgs e )
		{
			if( sender == this.currentVideoPlayer )
				this.OnCurrentTimeInvalidated();
		}

		private void OnVideoPropertyChanged( object sender, PropertyChangedEventArgs e )
		{
			if( sender == this.currentVideoPlayer )
			{
				this.OnPropertyChanged( e.PropertyName );
				if( e.PropertyName == StringLookup.LoadString( -1634229657 ) )
					OnPropertyChanged( "Position" );
			}
		}

		public virtual void Open( string fileName )
		{
			// Detaching first pauses and unsubscribes any previous video, so a null, empty or
			// unsupported name leaves the animation player selected.
			DetachVideoPlayer();

			if( !string.IsNullOrEmpty( fileName ) && VideoPlayer.IsFileSupported( fileName ) )
			{
				var newVideoPlayer = new Video.VideoPlayer( fileName, GraphicsDevice, Dispatcher );
				newVideoPlayer.PropertyChanged += this.OnVideoPropertyChanged;
				newVideoPlayer.CurrentTimeInvalidated += this.Video_CurrentTimeInvalidated;
				this.videoPlayer = newVideoPlayer;
				this.currentVideoPlayer = this.videoPlayer;
			}

			// These notifications are raised on every call, whether or not a video opened, so
			// bindings re-read every value that depends on the selected source.
			OnPropertyChanged( StringLookup.LoadString( -1634227003 ) );
			OnPropertyChanged( StringLookup.LoadString( -1634236616 ) );
			OnPropertyChanged( StringLookup.LoadString( -1634237305 ) );
			OnPropertyChanged( StringLookup.LoadString( -1634237290 ) );
			OnPropertyChanged( StringLookup.LoadString( -1634226989 ) );
			OnPropertyChanged( StringLookup.LoadString( -1634229646 ) );
			OnPropertyChanged( StringLookup.LoadString( -1634229657 ) );
			OnPropertyChanged( StringLookup.LoadString( -1634226385 ) );
			OnPropertyChanged( StringLookup.LoadString( -1634226370 ) );
		}

		protected void DetachVideoPlayer()
		{
			// Pause runs before the video is cleared, so it reaches whichever source is playing at
			// that moment.
			Pause();

			if( this.videoPlayer != null )
			{
				// Removing both handlers stops a detached video from reaching this instance.
				var inpc = this.videoPlayer as INotifyPropertyChanged;
				if( inpc != null )
					inpc.PropertyChanged -= this.OnVideoPropertyChanged;
				this.videoPlayer.CurrentTimeInvalidated -= this.Video_CurrentTimeInvalidated;
				this.videoPlayer = null;
			}

			this.currentVideoPlayer = this.nullVideoPlayer;
		}

		protected override void OnCurrentTimeInvalidated()
		{
			// With the animation player selected it poses the character on its own; with video
			// selected, frame times frame duration gives the time, e.g. frame 50 at 400000 ticks
			// (40 ms) gives 2 s, and that pose is applied before listeners are told.
			if( this.currentVideoPlayer != this.nullVideoPlayer )
			{
				var timePerFrame = TimePerFrame;
				var position = new TimeSpan( timePerFrame.Ticks * this.currentVideoPlayer.CurrentFrame );
				this.character.CurrentPose = this.nullVideoPlayer.GetPoseAtTime( position );
			}
			base.OnCurrentTimeInvalidated();
		}

		public override void Seek( int currentFrame )
		{
			this.currentVideoPlayer.Seek( currentFrame );
		}

		public override bool IsPlaying
		{
			get
			{
				return this.currentVideoPlayer != null ? this.currentVideoPlayer.IsPlaying : false;
			}
		}

		public override void Play( TimelineClip range )
		{
			this.currentVideoPlayer.Play( range );
		}

		public override void Pause()
		{
			this.currentVideoPlayer.Pause();
		}

		/// <summary>
		/// Calls nest: only the first enter captures the current frame, and each enter needs a
		/// matching LeaveFixedCurrentFrameMode.
		/// </summary>
		public void EnterFixedCurrentFrameMode()
		{
			if( this.fixedCurrentFrameEnterCount == 0 )
				this.fixedCurrentFrameAtEnter = this.currentVideoPlayer.CurrentFrame;
			this.fixedCurrentFrameEnterCount += 1;
		}

		public void LeaveFixedCurrentFrameMode()
		{
			// When the last matching leave brings the depth to zero, playback seeks to the held
			// frame, which the FixedCurrentFrame setter may have changed meanwhile.
			this.fixedCurrentFrameEnterCount -= 1;
			if( this.fixedCurrentFrameEnterCount == 0 )
				Seek( this.fixedCurrentFrameAtEnter );
		}

		public int FixedCurrentFrame
		{
			get
			{
				// Outside fixed mode this reads the live frame; inside it returns the held frame.
				if( this.fixedCurrentFrameEnterCount <= 0 )
					return this.CurrentFrame;

				return this.fixedCurrentFrameAtEnter;
			}
			set
			{
				// Clamps to 0..MaxFrameIndex, e.g. -3 becomes 0; inside fixed mode only the held
				// frame changes and Position is raised, with no seek.
				var newCurrentFrame = Math.Max( 0, Math.Min( this.MaxFrameIndex, value ) );
				if( this.fixedCurrentFrameEnterCount > 0 )
				{
					this.fixedCurrentFrameAtEnter = newCurrentFrame;
					OnPropertyChanged( "Position" );
					return;
				}

				this.CurrentFrame = newCurrentFrame;
			}
		}

		public override TimeSpan Position
		{
			get
			{
				// Follows FixedCurrentFrame, so in fixed mode it reports the held frame rather
				// than the source's actual frame.
				return new TimeSpan( TimePerFrame.Ticks * FixedCurrentFrame );
			}
		}

		public override int CurrentFrame
		{
			get { return currentVideoPlayer.CurrentFrame; }
			// Setting the frame seeks the selected source.
			set { this.Seek( value ); }
		}

		public override int FramesCount
		{
			get { return this.currentVideoPlayer.FramesCount; }
		}

		public override TimeSpan TimePerFrame
		{
			get { return this.currentVideoPlayer.TimePerFrame; }
		}
	}
}
