/*
 * Enumerates track element, checkpoint and pick-up kinds; shared names can differ in value, e.g.
 * Boost is 7 versus 1.
 */
using UnityEngine;

public enum LevelElementType
{
	Standard	= 0,

	Start = 1,
	Obstacle1,
	Obstacle2,
	Obstacle3,
	Abyss1,
	Abyss2,
	Boost,
	UTurnLeft,
	UTurnRight,
	
	Preview		= 100,
}

public enum CheckpointType
{
	checkpoint,
	finish,
}

public enum PickUpType
{
	Boost		= 1,
	Obstacle1,
	Obstacle2,
	Obstacle3,
	Abyss1,
	Abyss2,
	UTurnLeft,
	UTurnRight,
	
}
