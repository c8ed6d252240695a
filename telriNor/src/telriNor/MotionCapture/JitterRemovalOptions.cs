/*
 * Holds one serializable integer setting for each body part; head is marked OptionalField, so data
 * serialized without it still deserializes and leaves Head at 0.
 */
using System;
using System.Runtime.Serialization;

namespace telriNor.MotionCapture
{
	[Serializable]
	public class JitterRemovalOptions
	{
		private int torso;
		private int leftArm;
		private int rightArm;
		private int leftLeg;
		private int rightLeg;
		[OptionalField()]
		private int head;

		public int Torso
		{
			get { return torso; }
			set { torso = value; }
		}

		public int LeftArm
		{
			get { return leftArm; }
			set { leftArm = value; }
		}

		public int RightArm
		{
			get { return rightArm; }
			set { rightArm = value; }
		}

		public int LeftLeg
		{
			get { return leftLeg; }
			set { leftLeg = value; }
		}

		public int RightLeg
		{
			get { return rightLeg; }
			set { rightLeg = value; }
		}

		public int Head
		{
			get { return head; }
			set { head = value; }
		}
	}
}
