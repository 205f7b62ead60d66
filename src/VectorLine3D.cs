using UnityEngine;

/// <summary>
/// A polyline in world space, drawn for one frame by VectorLinePainter.
/// </summary>
public class VectorLine3D
{
	public Vector3[]	vertices;
	public float		width;
	public Color		color;
}
