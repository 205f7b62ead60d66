/*
 * Tests the frame recorder driven by Control+C and Control+S. One test runs a second copy of the
 * program and reads the frame file left in that copy's own folder. The other tests boot the game
 * in this process, press keys through scripts and read capture_frames.txt. Frames() keeps only the
 * lines after the last '#' line, so each read sees just the newest recording.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class CaptureTests
{
	/// <summary>The frame times written since the last recording began.</summary>
	static float[] Frames()
	{
		// FileShare.ReadWrite lets the file be read even while the recorder in this process may
		// still have it open for writing.
		using var file = new FileStream("capture_frames.txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		string[] lines = new StreamReader(file).ReadToEnd().Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
		// If no line starts with '#', FindLastIndex gives -1 and Skip(0) keeps every line; with a
		// marker at index 3, lines from index 4 on are parsed, each by its second space-separated
		// field.
		return lines.Skip(System.Array.FindLastIndex(lines, l => l.StartsWith("#")) + 1).Select(l => float.Parse(l.Split(' ')[1])).ToArray();
	}

	[Fact]
	public void ControlCOpensTheWindowAndQuittingClosesTheRecording()
	{
		using Peer program = Run.Program("wait 0.2", "press LeftControl", "tap C", "wait 0.1", "tap S", "wait 0.3", "quit");
		Assert.Contains("capture: window opened, 1024x768\n", program.Quit());
		// The peer ran in a temporary folder of its own, so its frame file is read there, not in
		// this process's folder.
		Assert.InRange(File.ReadAllLines(Path.Combine(program.process.StartInfo.WorkingDirectory, "capture_frames.txt")).Length, 9, 12);
	}

	[Fact]
	public void ControlSRecordsEveryFrameAtTheRecordersRate()
	{
		Run.Boot();
		Host.Do("wait 0.1", "press LeftControl", "tap S", "wait 0.5");
		Assert.True(CaptureConnection.Instance.isCapturing);
		Assert.Equal(30, Time.captureFramerate);
		Assert.Equal(30, Application.targetFrameRate);
		Assert.Equal(-1, CaptureConnection.Instance.oldTargetFrameRate);
		float[] frames = Frames();
		// 0.5 s at 30 frames a second is 15 frames, give or take one. Each gap must be 1/30 s to
		// three decimals, so recorded time moves in fixed steps.
		Assert.InRange(frames.Length, 14, 16);
		for (int i = 1; i < frames.Length; i++) Assert.Equal(1 / 30f, frames[i] - frames[i - 1], 3);

		Host.Do("tap S", "wait 0.1");
		Assert.Equal(0, Time.captureFramerate);
		Assert.Equal(-1, Application.targetFrameRate);
		int count = Frames().Length;
		Host.Do("wait 0.2");
		// A frame count that stays the same over a further 0.2 s shows that nothing is written
		// after recording stops.
		Assert.Equal(count, Frames().Length);
	}

	[Fact]
	public void ALevelLoadKeepsTheRecordingRate()
	{
		Run.Boot();
		Host.Do("wait 0.3", "press LeftControl", "tap S", "wait 0.05", "release LeftControl", "click Host game", "wait 0.1", "click Start game");
		Run.Until(() => Application.loadedLevel == 1);
		Assert.Equal(0, Time.captureFramerate);
		Assert.Equal(-1, Application.targetFrameRate);
		Host.Frame();
		Assert.Equal(30, Time.captureFramerate);
		Assert.Equal(30, Application.targetFrameRate);
		Host.Do("press LeftControl", "tap S", "wait 0.1");
		Assert.False(CaptureConnection.Instance.isCapturing);
	}

	[Fact]
	public void WithoutControlTheKeysDoNothing()
	{
		Run.Boot();
		Host.Do("wait 0.1", "tap S", "wait 0.1", "tap C", "wait 0.1");
		Assert.False(CaptureConnection.Instance.isCapturing);
		Assert.Equal(0, Time.captureFramerate);
	}
}
