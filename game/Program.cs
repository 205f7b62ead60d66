// The start: plays the engine's part. It registers the game's two scenes with the engine
// stand-in, loads "Main" and runs the frames, reading commands from standard input.
using System;
using UnityEngine;

public static class Program
{
	public static void Boot()
	{
		Host.AddScene("Main", Scenes.BuildMain);
		Host.AddScene("Level", Scenes.BuildLevel);
		Host.Start("Main");
	}

	public static void Main()
	{
		Boot();
		Host.Run(Console.In);
	}
}
