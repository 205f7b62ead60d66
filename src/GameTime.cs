/*
 * A component derived from GameBehaviour whose Init only calls the base Init.
 */
using UnityEngine;

public class GameTime : GameBehaviour
{
    public override void Init()
    {
        base.Init();
    }
}
