/*
 * Measures how closely calibrated cameras agree and flags entries that disagree. Calculate walks
 * the frames in the project's region of interest, keeps frames that pass IsGoodFrame, pairs
 * projection entries between every two cameras, and averages the angle between their world-space
 * directions and the distance between their world-space origins. MarkOutliers, called on a
 * calculated instance, reuses the same pairing and sets the flag to true for each entry that
 * matched no entry of another camera within three times those averages, changing the frame data in
 * place.
 */
using System;
using telriNor.Optics;
using Microsoft.Xna.Framework;

namespace telriNor.MotionCapture
{
	public partial class KinectCalibrationStatistics
	{
		/// <summary>
		/// Returned for a null project; Calculated is false and all values are zero.
		/// </summary>
		public static readonly KinectCalibrationStatistics Dummy = new KinectCalibrationStatistics();

		private bool calculated;
		private int goodFramesCount;
		private double angleSigma;
		private double distanceSigma;

		/// <summary>
		/// Both constructors are private, so instances come only from Dummy or Calculate.
		/// </summary>
		KinectCalibrationStatistics()
		{
		}

		KinectCalibrationStatistics( int goodFramesCount, double angleSigma, double distanceSigma )
		{
			this.Calculated = true;
			this.GoodFramesCount = goodFramesCount;
			this.AngleSigma = angleSigma;
			this.DistanceSigma = distanceSigma;
		}

		public bool Calculated { get { return calculated; } private set { calculated = value; } }
		public int GoodFramesCount { get { return goodFramesCount; } private set { goodFramesCount = value; } }
		public double AngleSigma { get { return angleSigma; } private set { angleSigma = value; } }
		public double DistanceSigma { get { return distanceSigma; } private set { distanceSigma = value; } }
		/// <summary>
		/// Converts radians to degrees, e.g. π/6 gives 30.
		/// </summary>
		public double AngleSigmaInDegrees { get { return this.AngleSigma * 180 / Math.PI; } }

		internal static bool IsGoodFrame( CalibrationFrame frame )
		{
			// Counts cameras whose flag array has at least one false entry; the frame is good when
			// two or more do, e.g. arrays {true,false}, {true,true}, {false} give 2.
			int visibleCamerasCount = 0;
			if( frame != null && frame.ChildCache != null && frame.VisibilityCache != null )
			{
				foreach( bool[] camIsVisibleArray in frame.VisibilityCache )
				{
					if( camIsVisibleArray == null )
						continue;
					foreach( bool visible in camIsVisibleArray )
					{
						if( !visible )
						{
							visibleCamerasCount++;
							break;
						}
					}
				}
			}
			return visibleCamerasCount > 1;
		}

		internal static KinectCalibrationStatistics Calculate( Project project )
		{
			if( project == null )
				return Dummy;

			int goodFramesCount = 0;
			int angleCountedCount = 0;
			double angles = 0;
			double distances = 0;

			var cameras = project.Cameras;

			// Frames run from BeginFrame up to but not including EndFrame.
			for( int frameIndex = project.RegionOfInterest.BeginFrame; frameIndex < project.RegionOfInterest.EndFrame; frameIndex++ )
			{
				var frame = project.CalibrationFrames[ frameIndex ];
				if( !IsGoodFrame( frame ) )
					continue;

				goodFramesCount++;

				// Each unordered camera pair is visited once, with cam1Index below cam2Index.
				for( int cam1Index = 0; cam1Index < cameras.Count - 1; cam1Index++ )
				{
					for( int cam2Index = cam1Index + 1; cam2Index < cameras.Count; cam2Index++ )
					{
						var cam1 = cameras[ cam1Index ];
						var cam2 = cameras[ cam2Index ];
						var cam1Projections = frame.ChildCache[ cam1Index ];
						var cam1IsVisible = frame.VisibilityCache[ cam1Index ];
						var cam2Projections = frame.ChildCache[ cam2Index ];
						var cam2IsVisible = frame.VisibilityCache[ cam2Index ];
						if( cam1IsVisible == null || cam2IsVisible == null )
							continue;
						for( int i = 0; i < cam1Projections.Length; i++ )
						{
							if( cam1IsVisible[ i ] )
								continue;
							for( int j = 0; j < cam2Projections.Length; j++ )
							{
								if( cam2IsVisible[j] )
									continue;
								// Entries pair by index: with equal lengths only i == j; when cam2
								// has more entries, i <= j; when it has fewer, i >= j. E.g.
								// lengths 2 and 3 give (0,0),(0,1),(0,2),(1,1),(1,2).
								if( !( ( cam2Projections.Length > cam1Projections.Length && i <= j ) ||
									( cam2Projections.Length < cam1Projections.Length && i >= j ) || i == j ) )
									continue;

								var p1Pair = cam1Projections[ i ];
								var p1Pos = Vector3dExtensions.ToXnaVector3( p1Pair.origin );
								var p1Dir = Vector3dExtensions.ToXnaVector3( p1Pair.normal );
								// Normals are flipped to a non-positive Z so both directions face
								// the same side before they are compared.
								if( p1Dir.Z > 0 )
									p1Dir = -p1Dir;

								var p2Pair = cam2Projections[ j ];
								var p2Pos = Vector3dExtensions.ToXnaVector3( p2Pair.origin );
								var p2Dir = Vector3dExtensions.ToXnaVector3( p2Pair.normal );
								if( p2Dir.Z > 0 )
									p2Dir = -p2Dir;

								// Origins are rotated and then offset by the camera position,
								// while directions are only rotated.
								p1Pos = Vector3.Transform( p1Pos, cam1.Rotation ) + cam1.Position;
								p2Pos = Vector3.Transform( p2Pos, cam2.Rotation ) + cam2.Position;

								p1Dir = Vector3.Transform( p1Dir, cam1.Rotation );
								p2Dir = Vector3.Transform( p2Dir, cam2.Rotation );

								var dot = MathHelper.Clamp( Vector3.Dot( p1Dir, p2Dir ), -1, 1 );
								double angle = Math.Acos( dot );
								// Angles over 90° are folded, e.g. 150° becomes 30°, so lines
								// pointing in opposite directions count as nearly parallel.
								if( angle >  Math.PI / 2 )
									angle = Math.PI - angle;
								var distance = ( p1Pos - p2Pos ).Length();
								distances += Math.Abs( distance );
								angles += Math.Abs( angle );
								angleCountedCount++;
							}
						}
					}
				}
			}

			// Averages over all counted pairs; when none were counted, 0/0 gives NaN for both
			// values.
			distances /= angleCountedCount;
			angles /= angleCountedCount;

			return new KinectCalibrationStatistics( goodFramesCount, angles, distances );
		}

		internal void MarkOutliers( Project project )
		{
			if( project == null )
				return;

			var cameras = project.Cameras;

			for( int frameIndex = project.RegionOfInterest.BeginFrame; frameIndex < project.RegionOfInterest.EndFrame; frameIndex++ )
			{
				var frame = project.CalibrationFrames[ frameIndex ];
				if( !IsGoodFrame( frame ) )
					continue;

				// One match flag per entry for each camera; it stays null for cameras without a
				// flag array, and every loop skips those cameras.
				var foreignMarkers = new bool[ cameras.Count ][];
				for( int i = 0; i < cameras.Count; i++ )
				{
					if( frame.VisibilityCache[i] != null )
						foreignMarkers[i] = new bool[frame.VisibilityCache[i].Length];
				}

				for( int cam1Index = 0; cam1Index < cameras.Count - 1; cam1Index++ )
				{
					for( int cam2Index = cam1Index + 1; cam2Index < cameras.Count; cam2Index++ )
					{
						var cam1 = cameras[ cam1Index ];
						var cam2 = cameras[ cam2Index ];
						var cam1Projections = frame.ChildCache[ cam1Index ];
						var cam1IsVisible = frame.VisibilityCache[ cam1Index ];
						var cam1Foreign = foreignMarkers[ cam1Index ];
						var cam2Projections = frame.ChildCache[ cam2Index ];
						var cam2IsVisible = frame.VisibilityCache[ cam2Index ];
						var cam2Foreign = foreignMarkers[ cam2Index ];
						if( cam1IsVisible == null || cam2IsVisible == null )
							continue;
						for( int i = 0; i < cam1Projections.Length; i++ )
						{
							if( cam1IsVisible[ i ] )
								continue;
							for( int j = 0; j < cam2Projections.Length; j++ )
							{
								if( cam2IsVisible[j] )
									continue;
								if( !( ( cam2Projections.Length > cam1Projections.Length && i <= j ) ||
									( cam2Projections.Length < cam1Projections.Length && i >= j ) || i == j ) )
									continue;

								var p1Pair = cam1Projections[ i ];
								var p1Pos = Vector3dExtensions.ToXnaVector3( p1Pair.origin );
								var p1Dir = Vector3dExtensions.ToXnaVector3( p1Pair.normal );
								if( p1Dir.Z > 0 )
									p1Dir = -p1Dir;

								var p2Pair = cam2Projections[ j ];
								var p2Pos = Vector3dExtensions.ToXnaVector3( p2Pair.origin );
								var p2Dir = Vector3dExtensions.ToXnaVector3( p2Pair.normal );
								if( p2Dir.Z > 0 )
									p2Dir = -p2Dir;

								p1Pos = Vector3.Transform( p1Pos, cam1.Rotation ) + cam1.Position;
								p2Pos = Vector3.Transform( p2Pos, cam2.Rotation ) + cam2.Position;

								p1Dir = Vector3.Transform( p1Dir, cam1.Rotation );
								p2Dir = Vector3.Transform( p2Dir, cam2.Rotation );

								var dot = MathHelper.Clamp( Vector3.Dot( p1Dir, p2Dir ), -1, 1 );
								double angle = Math.Acos( dot );
								if( angle >  Math.PI / 2 )
									angle = Math.PI - angle;
								var distance = ( p1Pos - p2Pos ).Length();
								// Thresholds come from this instance; on Dummy both are zero, so
								// only pairs with zero distance and zero angle match.
								if( Math.Abs( distance ) <= 3 * this.DistanceSigma &&
									Math.Abs( angle ) <= 3 * this.AngleSigma )
								{
									cam1Foreign[ i ] = true;
									cam2Foreign[ j ] = true;
								}
							}
						}
					}
				}

				for( int camIndex = 0; camIndex < cameras.Count; camIndex++ )
				{
					var camIsVisible = frame.VisibilityCache[ camIndex ];
					var camForeign = foreignMarkers[ camIndex ];
					if( camIsVisible == null )
						continue;
					for( int markerIndex = 0; markerIndex < camIsVisible.Length; markerIndex++ )
					{
						// A false flag turns true unless the entry matched at least once, and
						// flags already true stay true, so a later Calculate skips these entries.
						camIsVisible[ markerIndex ] = ( camIsVisible[ markerIndex ] || !camForeign[ markerIndex ] );
					}
				}
			}
		}
	}
}
