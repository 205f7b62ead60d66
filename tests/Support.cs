using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the game as the start program does, in this process or as a second one.</summary>
static class Run
{
	public static void Near(Vector3 expected, Vector3 actual) =>
		Xunit.Assert.True(Vector3.Distance(expected, actual) < 0.01f, expected + " != " + actual);

	/// <summary>A fresh engine with the game booted into "Main"; returns what it prints.</summary>
	public static StringWriter Boot()
	{
		Host.Reset();
		var output = new StringWriter();
		Host.Out = output;
		global::Program.Boot();
		return output;
	}

	/// <summary>Runs frames until the condition holds, failing after some real seconds.</summary>
	public static void Until(Func<bool> condition, double seconds = 10)
	{
		var clock = Stopwatch.StartNew();
		while (!condition())
		{
			if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("condition not reached");
			Host.Frame();
			System.Threading.Thread.Sleep(1);
		}
	}

	/// <summary>Boots, hosts a game alone and starts it: the race is on once this returns.</summary>
	public static StringWriter Race(string name = "Alice")
	{
		StringWriter output = Boot();
		Host.Do("wait 0.3", "type 0 " + name, "wait 0.1", "click Host game", "wait 0.1", "click Start game", "wait 8");
		return output;
	}

	/// <summary>The program itself, as a second process in a folder of its own, reading the given lines.</summary>
	public static Process Program(params string[] lines)
	{
		var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Game.dll"))
		{
			WorkingDirectory = Directory.CreateTempSubdirectory().FullName,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
		};
		Process process = Process.Start(start);
		foreach (string line in lines) process.StandardInput.WriteLine(line);
		return process;
	}
}
