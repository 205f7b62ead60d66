/*
 * Builds one piece of track at a given position and rotation. Procedural types are extruded from
 * the level manager's track and trigger shapes along a chain of section matrices bent by angle,
 * slope and a roll term; other types instantiate a prefab. Raycasts from four corners look ahead
 * for existing obstacles, and the hits bend the curve or, with three or more, turn a procedural
 * piece into an abyss. Init must run before Rebuild builds the meshes, and a coroutine later swaps
 * high- and low-resolution meshes by camera distance; previews are only drawn as lines.
 */
using UnityEngine;
using System.Collections;

///////////////////////////////////////////////////////////////////////////////
public class GameLevelElement : GameBehaviour
{
	public Vector3 		pos;
	public Vector3 		rot;
	public Transform 	spawnPoint;
	public Transform 	endPoint;
	public LevelElementType type;
	public bool			triggerActivated;

	/// <summary>
	/// Scales preview length, angle and slope, so a preview reaches 150 × 10 = 1500 units.
	/// </summary>
	float previewMultiplier = 10.0f;

	MeshFilter	trackMeshFilter;
	MeshCollider trackMeshCollider;
	MeshRenderer trackMeshRenderer;
	MeshFilter	triggerMeshFilter;
	MeshRenderer triggerMeshRenderer;
	BoxCollider	triggerBoxCollider;
	GameObject	triggerObj;

	/// <summary>
	/// The low-resolution meshes are created only inside LevelOfDetail, so they stay null until its
	/// first waits have passed.
	/// </summary>
	Mesh		triggerLowResMesh;
	Mesh		trackLowResMesh;
	Mesh		triggerHiResMesh;
	Mesh		trackHiResMesh;

	/// <summary>
	/// Section count of the last UpdateTrack, 12 or 20 for U-turns; GenerateLowRes samples
	/// hiResSections with it.
	/// </summary>
	int			hiRes;
	Matrix4x4[]	hiResSections;
	
	///////////////////////////////////////////////////////////////////////////
	bool IsProcedural
	{
		get {
			return type == LevelElementType.Standard || type == LevelElementType.Boost || type == LevelElementType.Preview ||
					type == LevelElementType.UTurnLeft || type == LevelElementType.UTurnRight;
		}
	}

	/// <summary>
	/// Forward extent in local units, used for the section step, the trigger box and the prefab end
	/// point.
	/// </summary>
	float length
	{
		get {
			if(type == LevelElementType.Start)			return 100;
			if(type == LevelElementType.Obstacle1)		return 100;
			if(type == LevelElementType.Obstacle2) 		return 200;
			if(type == LevelElementType.Obstacle3)		return 100;
			if(type == LevelElementType.Abyss1)			return 400;
			if(type == LevelElementType.Abyss2)			return 400;
			if(type == LevelElementType.UTurnLeft)		return 300;
			if(type == LevelElementType.UTurnRight) 	return 300;
			if(type == LevelElementType.Preview)		return 150 * previewMultiplier;
			
			return 150;
		}
	}

	///////////////////////////////////////////////////////////////////////////
	public void Init(GameLevelElement _inPreviousElement, LevelElementType _inType, Vector3 _inPos, Vector3 _inRot)
	{
		base.Init();

		triggerHiResMesh = new Mesh();
		trackHiResMesh = new Mesh();

		type = _inType;
		
		SetPosRot (_inPos, _inRot);
		// A preview gets no end point, trigger or meshes; UpdatePreview only draws lines for it.
		if(type == LevelElementType.Preview) 	return;

		// With three or more corner rays blocked, a procedural piece becomes an Abyss1 prefab,
		// which also makes IsProcedural false for the rest of Init and for later Rebuild calls.
		if(IsProcedural == true && GetCrossingHits().numHits >= 3)
		{
			type = LevelElementType.Abyss1;
		}
		
		endPoint = AddChild("EndPoint");
		spawnPoint = AddChild("SpawnPoint", new Vector3(0, 12, 10));
		
		// Created before either branch because both InitGenerated and InitPrefab use triggerObj
		// and triggerBoxCollider.
		InitTrigger();

		if(IsProcedural == true)
		{
			InitGenerated();

			// initial fade in
			StartCoroutine(FadeIn());
			// GenerateLowRes reads hiRes and hiResSections, which only UpdateTrack sets, so
			// Rebuild must have run before the coroutine reaches that step.
			StartCoroutine(LevelOfDetail());
		}
		else
		{
			InitPrefab();
		}
	}

	///////////////////////////////////////////////////////////////////////////
	IEnumerator LevelOfDetail()
	{
		float waitTime = 0.5f;

		// Each random wait is at most 0.5 / 3 s, so elements start their low-resolution work at
		// staggered times within 0.5 s.
		yield return new WaitForSeconds(Random.value * waitTime / 3.0f);
		triggerLowResMesh = new Mesh();

		yield return new WaitForSeconds(Random.value * waitTime / 3.0f);
		trackLowResMesh = new Mesh();

		yield return new WaitForSeconds(Random.value * waitTime / 3.0f);
		GenerateLowRes();

		while(true)
		{
			if(Camera.main)
			{
				float dist = Vector3.Distance(Camera.main.transform.position, transform.position);

				// Only the rendered meshes switch, checked every 0.5 s; the collider keeps the
				// high-resolution mesh set in UpdateTrack.
				if(dist < 500.0f) 
				{
					triggerMeshFilter.mesh = triggerHiResMesh;
					trackMeshFilter.mesh = trackHiResMesh;
				}
				else 
				{
					triggerMeshFilter.mesh = triggerLowResMesh;
					trackMeshFilter.mesh = trackLowResMesh;
				}
			}
			yield return new WaitForSeconds(waitTime);
		}
	}

	///////////////////////////////////////////////////////////////////////////
	IEnumerator FadeIn()
	{
		trackMeshRenderer.material = Game.levelManager.trackMaterials[3];
		float lerp = 0.0f;

		while(lerp < 1.0f) 
		{
			// Lerp grows by 3 × deltaTime, so the eased fade takes about a third of a second
			// before the final material is set.
			float val = Mathf.SmoothStep(0, 1, lerp);
			trackMeshRenderer.material.color = Color.white * val;
			lerp += Time.deltaTime * 3.0f;

			yield return 0;
		}

		// Material 2 is for boost pieces and 0 for the rest; material 3 is used only during the
		// fade.
		trackMeshRenderer.material = Game.levelManager.trackMaterials[type == LevelElementType.Boost ? 2 : 0];
	}

	///////////////////////////////////////////////////////////////////////////
	public void SetPosRot(Vector3 _inPos, Vector3 _inRot)
	{
		transform.position = _inPos;
		transform.eulerAngles = _inRot;
	}
	
	///////////////////////////////////////////////////////////////////////////
	void InitTrigger()
	{
		triggerObj = AddChild("Trigger").gameObject;
		triggerObj.layer = LayerMask.NameToLayer("LevelObstacle");
		triggerObj.tag = "LevelElementTrigger";
		triggerBoxCollider = triggerObj.AddComponent<BoxCollider>();
		triggerBoxCollider.isTrigger = true;
	}
	
	///////////////////////////////////////////////////////////////////////////
	void InitGenerated()
	{
		trackMeshFilter = gameObject.AddComponent<MeshFilter>();
		trackMeshCollider = gameObject.AddComponent<MeshCollider>();
		trackMeshRenderer = gameObject.AddComponent<MeshRenderer>();
		gameObject.layer = LayerMask.NameToLayer("LevelObstacle");

		triggerMeshFilter = triggerObj.AddComponent<MeshFilter>();
		triggerMeshRenderer = triggerObj.AddComponent<MeshRenderer>();
		
		triggerMeshRenderer.material = Game.levelManager.trackMaterials[1];
	}

	///////////////////////////////////////////////////////////////////////////
	void InitPrefab()
	{
		// Every collider in the prefab is moved to the LevelObstacle layer, so the crossing
		// raycasts of later elements detect it.
		GameObject prefab = (GameObject)Instantiate(Game.levelManager.GetTrackPrefab(type), transform.position, transform.rotation);
		
		prefab.transform.parent = transform;
		prefab.layer = LayerMask.NameToLayer("LevelObstacle");

		foreach(Collider child in prefab.GetComponentsInChildren<Collider>())
		{
			child.gameObject.layer = LayerMask.NameToLayer("LevelObstacle");
		}

		// Prefab pieces end straight ahead at their length, for example 400 for an abyss.
		endPoint.localRotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
		endPoint.localPosition = new Vector3(0, 0, length);
		triggerObj.transform.localPosition = new Vector3(0, 50, 60);
		triggerBoxCollider.size = new Vector3(120, 100, 120);
	}

	///////////////////////////////////////////////////////////////////////////
	public void Rebuild(float angle, float slope)
	{
		// Prefab pieces, including procedural ones turned into Abyss1, ignore rebuilds.
		if(IsProcedural == false) 	return;

		if(type == LevelElementType.Preview)
		{
			UpdatePreview(angle, slope);
		}
		else
		{
			UpdateTrack(angle, slope);
		}
	}

	///////////////////////////////////////////////////////////////////////////
	void UpdateTrack(float angle, float slope)
	{
		// U-turns force ±180 before the crossing adjustments; GetSections clamps again, so a right
		// U-turn with one extra 40 still yields 180.
		if(type == LevelElementType.UTurnLeft) angle = -180;
		if(type == LevelElementType.UTurnRight) angle = +180;
		
		float torque = 0;
		
		DoCrossings(ref angle, ref slope, ref torque);

		hiRes = 12;
		if(type == LevelElementType.UTurnLeft || type == LevelElementType.UTurnRight)
		{
			hiRes = 20;
		}

		hiResSections = GetSections(angle, slope, torque, hiRes);
		
		MeshExtrusion.ExtrudeMesh(Game.levelManager.trackShape, trackHiResMesh, hiResSections, Game.levelManager.precomputedTrackShapeEdges, true);
		trackMeshFilter.mesh = trackHiResMesh;
		trackMeshCollider.sharedMesh = trackHiResMesh;
		
		MeshExtrusion.ExtrudeMesh(Game.levelManager.triggerShape, triggerHiResMesh, hiResSections, Game.levelManager.precomputedTriggerShapeEdges, true);
		triggerMeshFilter.mesh = triggerHiResMesh;
		
		// The box spans the whole piece: for length 150 it is 150 deep with its centre at z 75.
		triggerBoxCollider.size = new Vector3(120, 100, length);
		triggerBoxCollider.center = new Vector3(0, 50, length / 2);
		
		// The last section's matrix gives the end point's local position and orientation.
		Vector3 normal = hiResSections[hiResSections.Length - 1].MultiplyVector(Vector3.forward);
		Vector3 up = hiResSections[hiResSections.Length - 1].MultiplyVector(Vector3.up);

		if(endPoint)
		{
			endPoint.localRotation = Quaternion.LookRotation(normal, up);
			endPoint.localPosition = hiResSections[hiResSections.Length - 1].MultiplyPoint(Vector3.zero);
		}
	}

	///////////////////////////////////////////////////////////////////////////
	void GenerateLowRes()
	{
		// Picks hiRes / 4 sections spread evenly, keeping the first and last: 12 sections give
		// indices 0, 5, 11; 20 give 0, 4, 9, 14, 19.
		int lowResCount = hiRes / 4;
		Matrix4x4[] lowResSections = new Matrix4x4[lowResCount];
		for(int i = 0; i < lowResCount; i++)
		{
			int hiIndex = Mathf.FloorToInt((float)i / (float)(lowResCount-1) * (hiRes-1));
			lowResSections[i] = hiResSections[hiIndex];
		}

		MeshExtrusion.ExtrudeMesh(Game.levelManager.trackShape, trackLowResMesh, lowResSections, Game.levelManager.precomputedTrackShapeEdges, true);
		MeshExtrusion.ExtrudeMesh(Game.levelManager.triggerShape, triggerLowResMesh, lowResSections, Game.levelManager.precomputedTriggerShapeEdges, true);
	}

	///////////////////////////////////////////////////////////////////////////
	void UpdatePreview(float angle, float slope)
	{
		// Preview bends are ten times stronger, so an angle of 9 becomes 90.
		angle *= previewMultiplier;
		slope *= previewMultiplier;
		
		float torque = 0;
		DoCrossings(ref angle, ref slope, ref torque);
		
		Matrix4x4[] sections = GetSections(angle, slope, torque, 20);

		// One line per track-shape vertex, traced through 20 sections into world space and drawn
		// in translucent black.
		for(int i = 0; i < Game.levelManager.trackShape.vertices.Length; i++)
		{
			VectorLine3D line = new VectorLine3D();
			line.vertices = new Vector3[sections.Length];
			line.width = 1.0f;
			line.color = new Color(0, 0, 0, 0.3f);

			for(int j = 0; j < sections.Length; j++)
			{
				line.vertices[j] = transform.TransformPoint(sections[j].MultiplyPoint(Game.levelManager.trackShape.vertices[i]));
			}
			VectorLinePainter.instance.DrawLine(line);
		}
	}

	///////////////////////////////////////////////////////////////////////////
	void DoCrossings(ref float angle, ref float slope, ref float torque)
	{
		CrossingHits hits = GetCrossingHits();

		if(hits.numHits > 0)
		{
			// The left pair is tested first, so with all four corners blocked only the −40 roll
			// applies. Each blocked corner shifts angle by +40 on the left or −40 on the right and
			// slope by −40 at the bottom or +40 at the top; both left corners give angle +80,
			// slope 0, torque −40.
			if(hits.leftBottomHit && hits.leftTopHit)			torque -= 40.0f;
			else if(hits.rightBottomHit && hits.rightTopHit)	torque += 40.0f;

			if(hits.leftBottomHit)	{
				angle += 40;
				slope -= 40;
			}
			if(hits.leftTopHit)	{
				angle += 40;
				slope += 40;
			}
			if(hits.rightBottomHit) {
				angle -= 40;
				slope -= 40;
			}
			if(hits.rightTopHit) {
				angle -= 40;
				slope += 40;
			}
		}
	}

	///////////////////////////////////////////////////////////////////////////
	Matrix4x4[] GetSections(float angle, float slope, float torque, int numSections)
	{
		// Only the angle is clamped to ±180; slope and torque are not.
		if(angle < -180) angle = -180;
		if(angle > 180)  angle = 180;
		
		Matrix4x4[] sections = new Matrix4x4[numSections];
		
		Vector2 randPos = Vector2.zero;
		// randPos is zero, so each step moves length / (n − 1) forward, about 13.6 units for 150
		// over 12 sections.
		Vector3 translate = new Vector3(randPos.x, randPos.y, length) / (numSections - 1);

		// Vector3.Angle(forward, up) is 90 when the piece is level, so baseAngle measures its
		// existing pitch. A piece whose forward is 30° below horizontal gives 120 − 90 = 30, and
		// slope 0 then yields a total pitch change of 0.5 × (0 − 30) = −15.
		float baseAngle 	= Vector3.Angle(transform.forward, Vector3.up) - 90;
		float baseSlope 	= slope - baseAngle;

		// The same is done for roll: baseTorque is 0 when the right axis is level, and the
		// difference is scaled by 0.3.
		float baseTorque 	= -Vector3.Angle(transform.right, Vector3.up) + 90;
		float baseCounter	= torque - baseTorque;
		
		Vector3 rotation = new Vector3();
		rotation.x = baseSlope	* 0.5f;
		rotation.y = angle;
		rotation.z = baseCounter * 0.3f;
		
		// The total turn is spread over the steps: angle 90 over 12 sections gives about 8.18
		// degrees of yaw per step.
		rotation /= (numSections - 1);
		
		Quaternion rotate = Quaternion.Euler(rotation);
		
		float wideX = 1;
		float wideY = 1;
		Vector3 scale = new Vector3(wideX, wideY, 1);
		
		Matrix4x4 matrix = Matrix4x4.TRS(translate, rotate, scale);
			
		// Section i is the step matrix applied i times to identity, all in the element's local
		// space, so the curve starts at the element's origin.
		sections[0] = Matrix4x4.identity;
		for (int i = 1; i < numSections; i++)
		{
			sections[i] = sections[i - 1] * matrix;
		}

		return sections;
	}

	public struct CrossingHits
	{
		public bool leftBottomHit;
		public bool leftTopHit;
		public bool rightBottomHit;
		public bool rightTopHit;
		public int numHits;
	}

	CrossingHits GetCrossingHits()
	{
		// The four test points sit at x ±50 and y 0 or 80 in local space, before the transform to
		// world space.
		Vector3 v1 = new Vector3(-1, 0, 0);
		Vector3 v2 = new Vector3(-1, 1, 0);
		Vector3 v3 = new Vector3(1, 0, 0);
		Vector3 v4 = new Vector3(1, 1, 0);

		Vector3 testWideness = new Vector3(50, 80, 0);

		v1.Scale(testWideness);
		v2.Scale(testWideness);
		v3.Scale(testWideness);
		v4.Scale(testWideness);

		v1 = transform.TransformPoint(v1);
		v2 = transform.TransformPoint(v2);
		v3 = transform.TransformPoint(v3);
		v4 = transform.TransformPoint(v4);

		Vector3 testDir = transform.forward;

		CrossingHits h = new CrossingHits();
		if(CheckRay(v1, testDir)) 	{ h.leftBottomHit = true;	h.numHits++;}
		if(CheckRay(v2, testDir)) 	{ h.leftTopHit = true;		h.numHits++;}
		if(CheckRay(v3, testDir)) 	{ h.rightBottomHit = true;	h.numHits++;}
		if(CheckRay(v4, testDir)) 	{ h.rightTopHit = true;		h.numHits++;}

		return h;
	}

	bool CheckRay(Vector3 pos, Vector3 dir)
	{
		// Rays reach 220 units and test only the LevelObstacle layer.
		return Physics.Raycast(pos, dir, 220, (1 << LayerMask.NameToLayer("LevelObstacle")));
	}
}
