using System;
using System.ComponentModel;
using System.IO;
using cytaRia;
using Xunit;

public class CytaRiaTests
{
	public enum Take
	{
		[Description("Warm-up take")] WarmUp,
		Final
	}

	[Fact]
	public void EMailValidator_AcceptsAddressAndRejectsDoubledDot()
	{
		Assert.True(EMailValidator.IsValid("John.Smith@Example.com"));
		Assert.False(EMailValidator.IsValid("john..smith@example.com"));
	}

	[Fact]
	public void EMailValidator_RecognisesRoleBasedAddresses()
	{
		// The role word matches whatever its case, but only as the whole local part, as the next
		// line shows.
		Assert.True(EMailValidator.IsRoleBased("Support@example.com"));
		Assert.False(EMailValidator.IsRoleBased("john.support@example.com"));
	}

	[Fact]
	public void PathUtils_ClimbsOutOfTheUnsharedFoldersIgnoringTrailingSeparator()
	{
		string root = Path.GetPathRoot(Path.GetTempPath());
		string relative = PathUtils.RelativePathTo(
			Path.Combine(root, "studio", "scenes", "day1") + Path.DirectorySeparatorChar, Path.Combine(root, "studio", "takes", "t1.bvh"));

		Assert.Equal(Path.Combine("..", "..", "takes", "t1.bvh"), relative);
	}

	[Fact]
	public void Formatter_RoundsTimeSpansToReadableUnits()
	{
		Assert.Equal("1 minute 30 seconds", Formatter.RoundTimeSpan(TimeSpan.FromSeconds(90)));
		// 7 h 40 min rounds up to 8 hours.
		Assert.Equal("8 hours", Formatter.RoundTimeSpan(new TimeSpan(7, 40, 0)));
	}

	[Fact]
	public void Formatter_RoundsByteLengthsToBinaryUnits()
	{
		// 300 bytes over 20 MiB still reads as 20. Passing true gives the short unit name.
		Assert.Equal("20 megabytes", Formatter.RoundByteLength(20L * 1024 * 1024 + 300));
		Assert.Equal("12 GB", Formatter.RoundByteLength(12L * 1024 * 1024 * 1024, true));
	}

	[Fact]
	public void Formatter_PluralisesEnglishNouns()
	{
		Assert.Equal("city", Formatter.ToPluralIfNeeded(1, "city"));
		Assert.Equal("cities", Formatter.ToPluralIfNeeded(2, "city"));
		// Zero takes the plural.
		Assert.Equal("boxes", Formatter.ToPluralIfNeeded(0, "box"));
	}

	[Fact]
	public void EnumExtensions_MapBetweenValuesAndDescriptions()
	{
		Assert.Equal("Warm-up take", Take.WarmUp.GetDescription());
		Assert.Equal(Take.WarmUp, "Warm-up take".GetValueFromDescription<Take>());
		// A member without a Description matches by its name.
		Assert.Equal(Take.Final, "Final".GetValueFromDescription<Take>());
	}

	[Fact]
	public void NonClosingStreamWrapper_DisposingFlushesButLeavesInnerStreamOpen()
	{
		var memory = new MemoryStream();
		// The BufferedStream holds the bytes until it is flushed, so memory reaching length 4
		// shows that disposing the wrapper flushed it.
		var inner = new BufferedStream(memory);
		using (var wrapper = new NonClosingStreamWrapper(inner))
		{
			wrapper.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);
		}

		// A disposed BufferedStream reports CanWrite false.
		Assert.True(inner.CanWrite);
		Assert.Equal(4, memory.Length);
	}
}
