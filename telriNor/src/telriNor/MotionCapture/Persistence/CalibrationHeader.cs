/*
 * Stores camera calibration results together with a ground and group transform that places the
 * whole camera system, and re-applies that transform to a list of cameras. The class is marked
 * Serializable, but DistanceFromCamera0ToOrigin is excluded and reads 0 after deserialization.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using telriNor.Optics;

namespace telriNor.MotionCapture.Persistence
{
	[Serializable]
	public class CalibrationHeader
	{
        public Vector3 CameraSystemGroundTranslation3 = Vector3.Zero;
        public Quaternion CameraSystemGroundRotation = Quaternion.Identity;

        public Vector3 CameraSystemTranslation = Vector3.Zero;
        public Quaternion CameraSystemRotation = Quaternion.Identity;
        public float CameraSystemScale = 1;
		public float CameraSystemGroundTranslation;

        public Camera[] CameraCalibrationResult;

		[NonSerialized]
		public float DistanceFromCamera0ToOrigin;

        public void ApplyCameraSystemTransform(List<Camera> cameras)
        {
            // Create matrices.
            Matrix rotCamSys = Matrix.CreateFromQuaternion(this.CameraSystemRotation);
            Matrix transCamSys = Matrix.CreateTranslation(this.CameraSystemTranslation);
            
            Matrix rotGroundCamSys = Matrix.CreateFromQuaternion(this.CameraSystemGroundRotation);

            Matrix translationGroundCamSys = Matrix.CreateTranslation(
                0, this.CameraSystemGroundTranslation, 0);
            Matrix translationGroundCamSys3 = Matrix.CreateTranslation(this.CameraSystemGroundTranslation3);

            Matrix scaleCamSys = Matrix.CreateScale(this.CameraSystemScale);

            // XNA multiplies row vectors, so the left factor applies first. A position is
            // ground-rotated, raised by the Y offset, moved by the 3D ground offset, scaled, moved
            // by the group translation and finally group-rotated.
            Matrix total = 
                // ground
                rotGroundCamSys * translationGroundCamSys * 
                translationGroundCamSys3 * scaleCamSys *

                // group
                transCamSys * rotCamSys;
            
            // Copies are captured once, and later calls start from these copies, so new transform
            // values do not compound earlier ones. The list passed in must not hold more cameras
            // than were captured.
            if (this.CameraCalibrationResult == null)
            {
                this.CameraCalibrationResult = new Camera[cameras.Count];
                for (int i = 0; i < cameras.Count; i++)
                {
                    this.CameraCalibrationResult[i] = cameras[i].Clone();
                }
            }

            for (int i = 0; i < cameras.Count; i++)
            {
                // Orientation uses only the two rotations, and scale and translations affect
                // positions alone.
                cameras[i].Rotation = this.CameraSystemRotation * this.CameraSystemGroundRotation *
                    this.CameraCalibrationResult[i].Rotation;
                cameras[i].Position = Vector3.Transform(this.CameraCalibrationResult[i].Position, total);
            }
        }
    }
}
