/*
 * An empty component derived from GameBehaviour, adding no members of its own.
 */
using UnityEngine;

public class GameServer : GameBehaviour
{
}
