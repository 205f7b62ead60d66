using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Draws the lines handed to it during a frame once the scene has rendered, then forgets them.
/// </summary>
public class VectorLinePainter : MonoBehaviour
{
	public static VectorLinePainter instance;

	private List<VectorLine3D> _lines = new List<VectorLine3D>();

	//------------------------------------------------------------------------
	void Awake()
	{
		instance = this;
	}

	//------------------------------------------------------------------------
	public void DrawLine(VectorLine3D line)
	{
		_lines.Add(line);
	}

	//------------------------------------------------------------------------
	void OnRenderObject()
	{
		GL.Begin(GL.LINES);
		foreach (VectorLine3D line in _lines)
		{
			GL.Color(line.color);
			for (int i = 1; i < line.vertices.Length; i++)
			{
				GL.Vertex(line.vertices[i - 1]);
				GL.Vertex(line.vertices[i]);
			}
		}
		GL.End();

		_lines.Clear();
	}
}
