// Stand-in for the outside mesh extrusion utility the track calls (its source cannot be had
// here): the outline edges of a shape mesh, and the shape swept through a list of section
// matrices into a closed mesh.
using System.Collections.Generic;
using UnityEngine;

public class MeshExtrusion
{
	public class Edge
	{
		// The two vertices, in the winding of the one triangle the edge belongs to.
		public int[] vertexIndex = new int[2];
		public int[] faceIndex = new int[2];
	}

	/// <summary>The outline of a shape: the edges that belong to one triangle only.</summary>
	public static Edge[] BuildManifoldEdges(Mesh mesh)
	{
		var count = new Dictionary<(int, int), int>();
		var edges = new List<Edge>();
		int[] triangles = mesh.triangles;
		for (int i = 0; i < triangles.Length; i++)
		{
			int a = triangles[i], b = triangles[i % 3 == 2 ? i - 2 : i + 1];
			count[Key(a, b)] = count.TryGetValue(Key(a, b), out int n) ? n + 1 : 1;
			edges.Add(new Edge { vertexIndex = new[] { a, b }, faceIndex = new[] { i / 3, i / 3 } });
		}
		return edges.FindAll(e => count[Key(e.vertexIndex[0], e.vertexIndex[1])] == 1).ToArray();
	}

	static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

	/// <summary>
	/// Sweeps the shape through the sections: the outline edges become the walls between
	/// neighbouring sections, the shape's own triangles cap the first and the last section.
	/// </summary>
	public static void ExtrudeMesh(Mesh srcMesh, Mesh extrudedMesh, Matrix4x4[] extrusion, Edge[] edges, bool invertFaces)
	{
		Vector3[] shape = srcMesh.vertices;
		int n = shape.Length;
		var vertices = new Vector3[n * extrusion.Length];
		for (int s = 0; s < extrusion.Length; s++)
			for (int v = 0; v < n; v++)
				vertices[s * n + v] = extrusion[s].MultiplyPoint(shape[v]);

		var triangles = new List<int>();
		void Add(int a, int b, int c)
		{
			if (invertFaces) triangles.AddRange(new[] { a, c, b });
			else triangles.AddRange(new[] { a, b, c });
		}

		int last = (extrusion.Length - 1) * n;
		int[] cap = srcMesh.triangles;
		for (int i = 0; i + 2 < cap.Length; i += 3)
		{
			Add(cap[i], cap[i + 2], cap[i + 1]);
			Add(last + cap[i], last + cap[i + 1], last + cap[i + 2]);
		}
		for (int s = 0; s + 1 < extrusion.Length; s++)
			foreach (Edge e in edges)
			{
				int a = s * n + e.vertexIndex[0], b = s * n + e.vertexIndex[1];
				Add(a, a + n, b + n);
				Add(a, b + n, b);
			}

		extrudedMesh.Clear();
		extrudedMesh.vertices = vertices;
		extrudedMesh.triangles = triangles.ToArray();
	}
}
