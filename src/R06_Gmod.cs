/*
 * Runs a realm built around five throwable props, from set dressing and client visuals through
 * server simulation and four boss attacks. The server keeps each prop's position, velocity,
 * carrier and thrower in instance arrays and copies them every update into the shared net arrays.
 * In net.f each prop takes six floats (position, then velocity) and the kill cooldown sits at
 * index 30. In net.i, indices 0 to 4 hold the carrier's netId per prop and index 5 holds the kill
 * count. Clients read those arrays to ease prop visuals and draw carry beams, while OnInteract
 * grabs and throws and ServerUpdate flies, lands, respawns and scores the props.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss
{
	/// <summary>
	/// Realm VI - Gary's Dog Mod: a physics sandbox. Five physgun-able props - crate, explosive
	/// barrel, melon, sawblade and couch - lie across the arena. Interact to grab one, then
	/// Interact again to THROW it where you're aiming; a prop that slams into Cocoa counts as a
	/// PROP KILL (damage, a 2s stun and exposure, then a 10s cooldown). Cocoa answers by raining
	/// props, spinning in a T-pose, yanking props overhead with a physgun and slamming down an
	/// ERROR block.
	/// </summary>
	public class R06_Gmod : Realm
	{
		// --- catalogue: kind, name, half-height (used by server, client and CarryFoot) ---
		const int PropCount = 5;
		/// <summary>
		/// Indexed by slot, which doubles as the model kind in PropModel (0 crate, 1 barrel, 2
		/// melon, 3 sawblade, 4 couch); the three catalogue arrays must stay PropCount long and in
		/// the same order.
		/// </summary>
		static readonly string[] PropNames = { "crate", "explosive barrel", "melon", "sawblade", "couch" };
		/// <summary>
		/// Distance from a prop's foot to its model centre: PropModel lifts the Model child by it,
		/// CarryFoot subtracts it so the centre sits on the aim line, and the hit test and beams
		/// add it back to get the centre.
		/// </summary>
		static readonly float[] HalfH = { 1.5f, 1.6f, 1.4f, 2.2f, 1.3f };
		/// <summary>
		/// Per-slot positions on the floor plane, used both for the first spawn in ServerStart and
		/// for every Respawn.
		/// </summary>
		static readonly Vector3[] StartSpots =
		{
			new Vector3( -26f, 0f, -28f), new Vector3(-11f, 0f, -20f), new Vector3(5f, 0f, -25f),
			new Vector3(  20f, 0f, -17f), new Vector3( 33f, 0f, -32f),
		};

		// the computer-shop building at the arena's edge
		static readonly Vector3 BuildingMin = new Vector3(-86f, 0f, 19f);
		/// <summary>
		/// The building is treated as an axis-aligned box from y 0 to 16: its x/z extents drive
		/// InBuilding and the flight wall test, and its top y is the roof height props land on.
		/// </summary>
		static readonly Vector3 BuildingMax = new Vector3(-58f, 16f, 53f);
		/// <summary>
		/// How far along the carrier's aim a held prop floats, measured from the aim origin.
		/// </summary>
		const float CarryDist = 9f;
		/// <summary>
		/// A throw starts at aim * 55 plus 4 upward, and only flying props feel the 25 downward
		/// gravity; a level throw therefore rises only 4 * 4 / (2 * 25) = 0.32 units before
		/// dropping.
		/// </summary>
		const float ThrowSpeed = 55f, ThrowUp = 4f, Gravity = 25f;
		/// <summary>
		/// A throw scores when the prop's centre comes within 6.5 of the boss's core; for 10 s
		/// afterwards further hits only clang, and the HUD bar divides the remaining time by this.
		/// </summary>
		const float KillRadius = 6.5f, KillCooldown = 10f;

		/// <summary>
		/// Prop states exchanged with the host through SpawnProp and SetPropState and handed back
		/// into PropContext, PropAvailable, BuildProp and UpdateProp.
		/// </summary>
		const int StRest = 0, StCarried = 1, StFlying = 2;

		// ------------------------------------------------------------------ realm info

		public override string Title => "Gary's Dog Mod";
		public override string Inspiration => "Garry's Mod";
		public override string BossName => "ERROR Cocoa";
		public override string Intro => "Interact with a prop to grab it with the physgun, then Interact again to THROW it where you're looking. Hit Cocoa with a thrown prop for a PROP KILL!";
		public override Color Theme => Magenta;
		public override RealmPalette Palette => RealmPalette.Make(new Color(0.22f, 0.42f, 0.86f), new Color(0.66f, 0.8f, 1f),
			new Color(0.48f, 0.58f, 0.74f), new Color(1f, 1f, 1f), 1.05f, Color.white, null, null);
		public override float SpeedBonus => 0.5f;

		// ------------------------------------------------------------------ textures

		static readonly Color Magenta = new Color(1f, 0f, 1f), PhysBlue = new Color(0.3f, 0.65f, 1f), ErrorRed = new Color(1f, 0.12f, 0.1f), Wood = new Color(0.66f, 0.47f, 0.27f);

		/// <summary>
		/// Cached across calls so the grid texture is generated once; the Unity bool test below
		/// also regenerates it if the texture has been destroyed.
		/// </summary>
		static Texture2D devGrid;
		static Texture2D DevGrid()
		{
			if (devGrid) return devGrid;
			// Mipmaps are enabled and the wrap is Repeat, because ScaleUVs pushes UVs well beyond
			// 0..1 and the grid is meant to tile, not clamp.
			var g = new Texture2D(64, 64, TextureFormat.RGBA32, true);
			g.filterMode = FilterMode.Bilinear;
			g.wrapMode = TextureWrapMode.Repeat;
			devGrid = g;
			var a = new Color(0.93f, 0.52f, 0.14f); var b = new Color(1f, 0.68f, 0.32f);
			var dk = new Color(0.62f, 0.3f, 0.07f); var line = new Color(0.82f, 0.43f, 0.1f);
			var px = new Color[4096];
			for (int y = 0; y < 64; y++)
				for (int x = 0; x < 64; x++)
				{
					// Alternates the two fills in 32-pixel quadrants: for x 40, y 10 the sum (40
					// >> 5) + (10 >> 5) is 1, odd, so that pixel takes b.
					Color c = ((x >> 5) + (y >> 5)) % 2 == 0 ? a : b;
					// Every eighth row and column is blended 55% toward the line colour, giving a
					// fine grid inside each quadrant.
					if (x % 8 == 0 || y % 8 == 0) c = Color.Lerp(c, line, 0.55f);
					// Applied last so it overrides both fill and fine lines: columns and rows 0,
					// 1, 32 and 33 become a two-pixel dark border around each quadrant.
					if (x % 32 <= 1 || y % 32 <= 1) c = dk;
					px[y * 64 + x] = c;
				}
			// Apply uploads the pixel array; without it the texture would keep its uninitialised
			// contents.
			g.SetPixels(px); g.Apply(); return g;
		}

		/// <summary>
		/// The cell count is part of the name handed to Fx.Tex, so each checker density gets its
		/// own name.
		/// </summary>
		static Material MissingTex(int cells = 4) => Fx.Tex("GmodMissing" + cells,
			Fx.Checker(Magenta, Color.black, cells, 64), Color.white, 0.2f, 0.5f);

		static Material DevWhite() => Fx.Tex("GmodWhite",
			Fx.Checker(new Color(0.96f, 0.96f, 0.96f), new Color(0.84f, 0.84f, 0.86f), 8, 64),
			Color.white, 0.15f, 0f);

		/// <summary>Primitive meshes map one texture onto each whole cube; this scales UVs up so
		/// the grid tiles instead of stretching.</summary>
		static void ScaleUVs(GameObject go, float k)
		{
			// Returns without change on a null object or one without a mesh.
			var mf = go ? go.GetComponent<MeshFilter>() : null;
			if (!mf || !mf.sharedMesh) return;
			// Reads the UV array, multiplies every coordinate by k and writes it back; with k 22 a
			// corner UV of (1,1) becomes (22,22), so a Repeat-wrapped texture shows 22 times
			// across the mesh.
			var uv = mf.sharedMesh.uv;
			for (int i = 0; i < uv.Length; i++) uv[i] *= k;
			mf.sharedMesh.uv = uv;
		}

		// ============================================================ building

		public override void BuildSet(Transform root, System.Random rng)
		{
			// the dev-grid ground, tiled ~22 times across the arena
			ScaleUVs(Fx.Disc(root, Vector3.up * 0.06f, Realm.R - 0.4f,
				Fx.Tex("GmodDevGrid", DevGrid(), Color.white, 0.15f, 0f), 72), 22f);

			// the computer-shop building: a solid block with a ramp up to the roof, windows,
			// a doorway and the map name on its face
			var white = DevWhite();
			// Centre and size of the building box: with the bounds above, bc is (-72, 8, 36) and
			// bs is (28, 16, 34).
			Vector3 bc = (BuildingMin + BuildingMax) * 0.5f; Vector3 bs = BuildingMax - BuildingMin;
			// Scaled by 3 so the white checker tiles across the large faces.
			ScaleUVs(Fx.Box(root, bc, bs, white, null, true), 3f);                                   // building
			// a ramp leaning against the building up to its roof
			var norm = new Vector3(-30f, 16f, 0f);
			// The ramp's length axis points along norm (-30, 16, 0), whose magnitude is 34, so the
			// 35-long slab rises 16 over 30 toward -x. Centred at x -43, y 7.7, its ends sit near
			// x -58.4, y 15.9 at the roof edge and near x -27.6, y -0.5 just below the floor.
			Fx.Box(root, new Vector3(BuildingMax.x + 15f, 7.7f, 30f),
				new Vector3(9f, 0.8f, norm.magnitude + 1f), Fx.Mat(new Color(.75f, .75f, .78f), .2f),
				Quaternion.LookRotation(norm), true);
			// A thin strip across the roof at the building's middle z, spanning its full x width.
			Fx.Box(root, new Vector3(bc.x, BuildingMax.y + 0.6f, bc.z), new Vector3(bs.x, 1.2f, 1f), white, null, true); // roof trim
			var hole = Fx.Mat(new Color(0.18f, 0.2f, 0.24f), 0.6f, PhysBlue, 0.3f);                  // windows
			// Four windows on the +x face, centred at z 25, 32.5, 40 and 47.5; they are offset 0.1
			// out so they show over the wall.
			for (int i = 0; i < 4; i++)
				Fx.Box(root, new Vector3(BuildingMax.x + 0.1f, 9f, BuildingMin.z + 6f + i * 7.5f),
					new Vector3(0.3f, 4f, 4.5f), hole, null, false);
			// Doorway near the front corner at z 22, six tall from the floor.
			Fx.Box(root, new Vector3(BuildingMax.x + 0.1f, 3f, BuildingMin.z + 3f), new Vector3(0.3f, 6f, 4f), // doorway
				Fx.Mat(new Color(0.3f, 0.22f, 0.15f), 0.2f), null, false);
			// Yawed -90 degrees so the label lies flat against the +x face instead of facing along
			// z.
			Fx.Text(root, new Vector3(BuildingMax.x + 0.2f, 14f, bc.z), "gm_cocoa", new Color(0.25f, 0.25f, 0.3f), 2f, false).transform.rotation =
				Quaternion.Euler(0f, -90f, 0f);

			// props scattered around the outer ring, kept clear of the building
			for (int i = 0; i < 18; i++)
			{
				// Eighteen spots in 20-step slices around the ring with up to 10 of jitter, at
				// radius 84 to 110.
				Vector3 p = Polar(i * 20f + (float)rng.NextDouble() * 10f, 84f + (float)rng.NextDouble() * 26f, 0f);
				// Spots within 6 of the building footprint are skipped, so fewer than 18 prop
				// groups may appear; the random draws for the spot are still consumed.
				if (p.x < BuildingMax.x + 6f && p.x > BuildingMin.x - 6f && p.z > BuildingMin.z - 6f && p.z < BuildingMax.z + 6f) continue;
				// The kind cycles by index, so skipped spots do not shift which kinds appear at
				// the others.
				int kind = i % PropCount;
				if (kind == 0)
				{
					// One to three crates; each is 3 tall and centred at s * 3 + 1.5, so their
					// bottoms sit at 0, 3 and 6.
					int stack = 1 + rng.Next(3);
					for (int s = 0; s < stack; s++)
						Crate(root, p + new Vector3((float)rng.NextDouble() * 0.6f, s * 3f + 1.5f, (float)rng.NextDouble() * 0.6f),
							Quaternion.Euler(0f, (float)rng.NextDouble() * 30f, 0f), true);
				}
				else
				{
					// Scenery-only models with no server slot, which are not interactable.
					var prop = PropModel(root, kind == 3 ? 4 : kind); // no loose sawblades: those spots get couches
					prop.transform.position = p;
					prop.transform.rotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
				}
			}

			// missing-texture cubes: most lie solid on the ground, every third hovers with a
			// spin and bob
			var missing = MissingTex();
			// Nine cubes 40 apart around the ring at radius 62 to 107, each 2.5 to 5.5 across.
			for (int i = 0; i < 9; i++)
			{
				Vector3 p = Polar(i * 40f + 15f, 62f + (float)rng.NextDouble() * 45f, 0f);
				float s = 2.5f + (float)rng.NextDouble() * 3f;
				// Indices 0, 3 and 6 hover.
				bool hover = i % 3 == 0;
				// Grounded cubes are centred at half their size so they sit on the floor; hovering
				// ones float 10 to 18 up, and !hover gives only the grounded ones the solid flag.
				var cube = Fx.Box(root, p + Vector3.up * (hover ? 10f + (float)rng.NextDouble() * 8f : s * 0.5f),
					Vector3.one * s, missing, Quaternion.Euler(0f, (float)rng.NextDouble() * 90f, 0f), !hover);
				if (hover)
				{
					cube.AddComponent<Spin>().speed = 30f + (float)rng.NextDouble() * 40f;
					cube.AddComponent<Bob>().amplitude = 1f;
				}
			}

			// ERROR signage scattered around the middle distance
			for (int i = 0; i < 5; i++)
			{
				// Five signs 72 apart, 70 to 100 out and 18 to 28 high.
				Vector3 p = Polar(i * 72f + 40f, 70f + (float)rng.NextDouble() * 30f, 18f + (float)rng.NextDouble() * 10f);
				var l = Fx.Text(root, p, "<b>ERROR</b>", ErrorRed, 3.5f, true);
				// Using the index as the bob phase keeps the signs from bobbing in unison.
				var bob = l.gameObject.AddComponent<Bob>(); bob.amplitude = 1.2f; bob.phase = i;
			}

			// spawn pad
			Fx.Disc(root, new Vector3(0f, 0.1f, -45f), 4f, Fx.Glow(new Color(0.3f, 1f, 0.4f, 0.25f)), 24);
			Fx.Text(root, new Vector3(0f, 3f, -45f), "info_player_start", new Color(0.4f, 1f, 0.5f), 0.9f, true);
		}

		/// <summary>
		/// A scenery crate: a 3-unit cube with two dark bands crossing it, and the solid flag
		/// passed straight through to the main box.
		/// </summary>
		static void Crate(Transform parent, Vector3 centre, Quaternion rot, bool solid)
		{
			var box = Fx.Box(parent, centre, Vector3.one * 3f, Fx.Mat(Wood, 0.15f), rot, solid);
			var dark = Fx.Mat(new Color(0.42f, 0.28f, 0.15f), 0.15f);
			Fx.Box(box.transform, Vector3.zero, new Vector3(3.05f, 0.4f, 3.05f), dark, null, false);
			Fx.Box(box.transform, Vector3.zero, new Vector3(0.4f, 3.05f, 3.05f), dark, null, false);
		}

		/// <summary>The physgun prop mesh, neutral orientation; the root is named "Prop" + kind
		/// with a "Model" child, which UpdateProp looks up.</summary>
		static GameObject PropModel(Transform parent, int kind)
		{
			// These names must match the "Visual/Prop" + slot + "/Model" path that UpdateProp
			// looks up.
			var go = new GameObject("Prop" + kind);
			if (parent) go.transform.SetParent(parent, false);
			var m = new GameObject("Model").transform; m.SetParent(go.transform, false);
			// Lifts the model by its half-height so the root marks the prop's foot. The clamp
			// keeps out-of-range kinds from indexing past HalfH: kind 7 takes the couch's height
			// and falls to the default case.
			m.localPosition = Vector3.up * HalfH[Mathf.Clamp(kind, 0, PropCount - 1)];
			switch (kind)
			{
				// Three bands at 3.06 wrap the 3-unit crate on every axis; the extra size puts
				// them just outside the cube's faces.
				case 0:
				{
					Fx.Box(m, Vector3.zero, Vector3.one * 3f, Fx.Mat(Wood, 0.15f), null, false);
					var dark = Fx.Mat(new Color(0.42f, 0.28f, 0.15f), 0.15f);
					Fx.Box(m, Vector3.zero, new Vector3(3.06f, 0.45f, 3.06f), dark, null, false);
					Fx.Box(m, Vector3.zero, new Vector3(0.45f, 3.06f, 3.06f), dark, null, false);
					Fx.Box(m, Vector3.zero, new Vector3(3.06f, 3.06f, 0.45f), dark, null, false);
					break;
				}
				case 1:
				{
					var red = Fx.Mat(new Color(0.8f, 0.12f, 0.08f), 0.45f);
					Fx.Cyl(m, Vector3.down * 1.6f, 1.25f, 1.25f, 3.2f, red, 14, null, false, true);
					Fx.Cyl(m, Vector3.down * 0.3f, 1.28f, 1.28f, 0.6f, Fx.Mat(new Color(1f, .85f, .15f), .4f), 14, null, false, false); // hazard band
					Fx.Cyl(m, Vector3.down * 1.6f, 1.32f, 1.32f, 0.25f, Fx.Mat(new Color(.25f, .25f, .27f), .6f), 14, null, false, false); // bottom band
					Fx.Cyl(m, Vector3.up * 1.35f, 1.32f, 1.32f, 0.25f, Fx.Mat(new Color(.25f, .25f, .27f), .6f), 14, null, false, false);  // top band
					break;
				}
				// The melon is a checker-textured egg with a small stem cylinder on top.
				case 2:
					Fx.Egg(m, Vector3.zero, new Vector3(1.7f, 1.4f, 1.7f),
						Fx.Tex("GmodMelon", Fx.Checker(new Color(.18f, .5f, .15f), new Color(.32f, .68f, .24f), 6, 32), Color.white, 0.45f), null, 10, 14, 0f, 0);
					Fx.Cyl(m, Vector3.up * 1.3f, 0.12f, 0.08f, 0.5f, Fx.Mat(new Color(.4f, .3f, .15f), .2f), 6, null, false, true); // stem
					break;
				case 3:
				{
					// The blade gets its own child so UpdateProp can spin it about its local z
					// without turning the whole model; its cylinders are tipped 90 degrees onto
					// that axis.
					var blade = new GameObject("Blade").transform; blade.SetParent(m, false);
					var steel = Fx.Mat(new Color(0.72f, 0.74f, 0.78f), 0.9f);
					Fx.Cyl(blade, new Vector3(0f, 0f, -0.15f), 2.1f, 2.1f, 0.3f, steel, 24, Quaternion.Euler(90f, 0f, 0f), false, true);
					Fx.Cyl(blade, new Vector3(0f, 0f, -0.2f), 0.5f, 0.5f, 0.4f, Fx.Mat(new Color(.3f, .3f, .33f), .6f), 10, Quaternion.Euler(90f, 0f, 0f), false, true);
					for (int i = 0; i < 16; i++) // teeth
					{
						// Sixteen teeth 22.5 degrees apart at radius 2.2, each rotated a further
						// 30 degrees to slant.
						float a = i * 360f / 16f;
						Fx.Box(blade, Quaternion.Euler(0f, 0f, a) * new Vector3(0f, 2.2f, 0f), new Vector3(.45f, .5f, .22f),
							steel, Quaternion.Euler(0f, 0f, a + 30f), false);
					}
					break;
				}
				// Catches kind 4 and any other value not matched above.
				default: // couch
				{
					var cushion = Fx.Mat(new Color(0.55f, 0.2f, 0.18f), 0.1f);
					Fx.Box(m, new Vector3(0f, -0.65f, 0f), new Vector3(5.2f, 1.1f, 2.3f), Fx.Mat(new Color(.35f, .22f, .14f), .2f), null, false); // frame
					Fx.Box(m, new Vector3(0f, 0.1f, 0.15f), new Vector3(4.4f, 0.6f, 2f), cushion, null, false); // seat
					Fx.Box(m, new Vector3(0f, 0.75f, -0.9f), new Vector3(5.2f, 2f, 0.6f), cushion, null, false); // back
					Fx.Box(m, new Vector3(-2.35f, 0.25f, 0f), new Vector3(0.6f, 1.4f, 2.3f), cushion, null, false); // arms
					Fx.Box(m, new Vector3(2.35f, 0.25f, 0f), new Vector3(0.6f, 1.4f, 2.3f), cushion, null, false);
					break;
				}
			}
			return go;
		}

		// ============================================================ client interpolation
		static readonly Vector3[] shownProp = new Vector3[PropCount];
		/// <summary>
		/// shownProp is the client's eased position per slot and shownAt the last time PropFollow
		/// set it. Starting at -10 makes the first PropFollow snap instead of easing, and UpdateSet
		/// trusts shownProp only if it was set within the last 0.5 s.
		/// </summary>
		static readonly float[] shownAt = { -10f, -10f, -10f, -10f, -10f };
		/// <summary>
		/// The state each slot last had in BuildProp, which PropRadius reads.
		/// </summary>
		static readonly int[] builtState = new int[PropCount];
		/// <summary>
		/// One beam per slot from a carrier to its prop, created against the current set root.
		/// </summary>
		static readonly LineRenderer[] beams = new LineRenderer[PropCount];
		static Transform beamRoot;

		/// <summary>
		/// A linear search over all character bodies; id 0 is the value for "no carrier" and
		/// returns null.
		/// </summary>
		static CharacterBody BodyById(uint id)
		{
			if (id == 0u) return null;
			foreach (var b in CharacterBody.readOnlyInstancesList)
				if (b && b.netId.Value == id) return b;
			return null;
		}

		/// <summary>Where a carried prop should float: along the carrier's aim, pushed out of the
		/// building's footprint so it never ends up inside the walls.</summary>
		static Vector3 CarryFoot(CharacterBody b, int slot)
		{
			// Falls back to the body's core and facing when it has no input bank.
			var ib = b.inputBank;
			Vector3 o = ib ? ib.aimOrigin : b.corePosition;
			Vector3 d = ib ? ib.aimDirection : b.transform.forward;
			Vector3 p = o + d * CarryDist - Vector3.up * HalfH[slot];
			// Keeps the carry point from dropping below the floor when the carrier aims downward.
			p.y = Mathf.Max(p.y, CocoaArena.Center.y);
			// A point inside the padded footprint is pushed out through the nearest side. For p
			// (-60, 5, 30) the distances are left 27.5, right 3.5, back 12.5 and front 24.5, so x
			// becomes -56.5.
			if (InBuilding(p, 1.5f))
			{
				float left = p.x - (BuildingMin.x - 1.5f), right = BuildingMax.x + 1.5f - p.x;
				float back = p.z - (BuildingMin.z - 1.5f), front = BuildingMax.z + 1.5f - p.z;
				float m = Mathf.Min(Mathf.Min(left, right), Mathf.Min(back, front));
				if (m == left) p.x = BuildingMin.x - 1.5f; else if (m == right) p.x = BuildingMax.x + 1.5f;
				else if (m == back) p.z = BuildingMin.z - 1.5f; else p.z = BuildingMax.z + 1.5f;
			}
			return p;
		}

		/// <summary>
		/// The y test uses roof height minus 0.05, so a prop resting exactly on the roof at y 16
		/// does not count as inside.
		/// </summary>
		static bool InBuilding(Vector3 p, float pad) =>
			p.x > BuildingMin.x - pad && p.x < BuildingMax.x + pad && p.z > BuildingMin.z - pad && p.z < BuildingMax.z + pad
			&& p.y < BuildingMax.y - 0.05f;

		public override void UpdateSet(Transform root, float t)
		{
			// The static beam lines are created again whenever a different set root is passed in.
			if (beamRoot != root)
			{
				beamRoot = root;
				for (int i = 0; i < PropCount; i++)
				{
					beams[i] = Fx.Line(new Color(PhysBlue.r, PhysBlue.g, PhysBlue.b, 0.85f), 0.35f);
					beams[i].transform.SetParent(root, false);
					beams[i].enabled = false;
				}
			}
			var net = GauntletNet.Instance;
			// Beams draw only while the net state belongs to this realm; otherwise every beam is
			// turned off.
			bool live = net && net.realm == Index;
			for (int i = 0; i < PropCount; i++)
			{
				var beam = beams[i]; if (!beam) continue;
				// net.i stores the netId as a signed int, so it is cast back unchecked to uint for
				// the lookup.
				CharacterBody carrier = live ? BodyById(unchecked((uint)net.i[i])) : null;
				if (!carrier) { beam.enabled = false; continue; }
				// Uses the smoothed position if PropFollow ran in the last 0.5 s, otherwise the
				// raw replicated position.
				Vector3 p = Time.time - shownAt[i] < 0.5f ? shownProp[i] : new Vector3(net.f[i * 6], net.f[i * 6 + 1], net.f[i * 6 + 2]);
				Vector3 d = carrier.inputBank ? carrier.inputBank.aimDirection : carrier.transform.forward;
				beam.enabled = true;
				// The beam starts just in front of the carrier's core along their aim and ends at
				// the prop's centre, its foot plus half-height.
				CosmicFx.SetBeam(beam, carrier.corePosition + d * 1.2f + Vector3.up * 0.3f, p + Vector3.up * HalfH[i], 0.35f, 0.25f);
			}
		}

		public override void BuildSkyDecor(Transform decor, float R)
		{
			// an ERROR sign with a dark drop shadow, and missing-texture cubes drifting in the sky
			var sign = Fx.Text(decor, new Vector3(0.15f, 0.32f, 0.94f).normalized * R * 0.68f, "<b>ERROR</b>", ErrorRed, R * 0.09f, true);
			Fx.Text(sign.transform, new Vector3(R * 0.004f, -R * 0.004f, R * 0.004f), "<b>ERROR</b>",
				new Color(0.3f, 0f, 0f), R * 0.09f, false).transform.localRotation = Quaternion.identity;
			// A fixed seed gives the same sky cubes on every build.
			var rng = new System.Random(6); var m = MissingTex(2);
			for (int i = 0; i < 9; i++)
			{
				// A negative x rotation tips forward upward, so each cube sits 8 to 43 degrees
				// above the horizon at a random bearing, 0.66 R out and 0.025 to 0.045 R in size.
				Vector3 p = Quaternion.Euler(-(float)rng.NextDouble() * 35f - 8f, (float)rng.NextDouble() * 360f, 0f) * Vector3.forward;
				var c = Fx.Box(decor, p * R * 0.66f, Vector3.one * R * (0.025f + (float)rng.NextDouble() * 0.02f), m,
					Quaternion.Euler((float)rng.NextDouble() * 90f, (float)rng.NextDouble() * 90f, 0f), false);
				var s = c.AddComponent<Spin>(); s.axis = new Vector3(0.3f, 1f, 0.2f); s.speed = 10f + (float)rng.NextDouble() * 20f;
			}
		}

		public override Material CocoaMaterial(Material m, MatInfo info)
		{
			// Checked in order, so a part flagged both Eye and Dark gets the white material.
			if (info.Eye) return Fx.Mat(Color.white, 0.1f);      // white-screened
			if (info.Mouth) return Fx.Mat(new Color(0.5f, 0f, 0.5f), 0.3f); // purple tongue
			if (info.Dark) return Fx.Mat(Color.black, 0.2f);     // pupils
			return MissingTex(8);                                 // everything else is a missing texture
		}

		public override void BuildCocoaExtras(Transform extras, CocoaParts parts)
		{
			// floating ERROR above his head
			var err = Fx.Text(null, Vector3.zero, "<b>ERROR</b>", ErrorRed, 2.2f, true);
			// Attached through Realm.OnPart at 5 above the head centre.
			Realm.OnPart(parts.Head, err.gameObject, parts.HeadCenter + new Vector3(0f, 5f, 0f));
			var bob = err.gameObject.AddComponent<Bob>(); bob.amplitude = 0.35f; bob.speed = 3f;
			Fx.Light(extras, new Vector3(0f, 7f, 0f), Magenta, 26f, 2f);
		}

		// ============================================================ client props

		public override string PropContext(int slot, int state)
			=> state == StCarried ? "THROW the " + PropNames[Mathf.Clamp(slot, 0, PropCount - 1)]
				: "Grab the " + PropNames[Mathf.Clamp(slot, 0, PropCount - 1)] + " (physgun)";

		public override bool PropAvailable(int slot, int state, GauntletNet net, CharacterBody who)
		{
			// Out-of-range slots and a missing net are never interactable.
			if (!net || slot < 0 || slot >= PropCount) return false;
			// Anyone may grab a resting prop, and only the body whose netId is stored as its
			// carrier may use a carried one; flying props cannot be used.
			if (state == StRest) return true;
			if (state == StCarried) return who && net.i[slot] == unchecked((int)who.netId.Value);
			return false;
		}

		/// <summary>A carried prop gets a wide interaction radius so its carrier can always throw
		/// it; otherwise the radius is the prop's half-height plus a small margin.</summary>
		public override float PropRadius(int slot) =>
			(uint)slot < PropCount && builtState[slot] == StCarried ? 8.5f : HalfH[Mathf.Clamp(slot, 0, PropCount - 1)] + 2.4f;

		/// <summary>By default the prop eases towards the net position, extrapolated one tick by
		/// its velocity. A prop carried by our own body is driven locally from our aim instead,
		/// and eases in faster.</summary>
		public override bool PropFollow(int slot, int state, GauntletNet net, out Vector3 p)
		{
			// Returns false, leaving p at default, when the net is missing, belongs to another
			// realm or the slot is out of range.
			p = default;
			if (!net || net.realm != Index || slot < 0 || slot >= PropCount) return false;
			int o = slot * 6;
			// Extrapolates 0.05 s along the replicated velocity: a prop moving at 55 is aimed 2.75
			// ahead of its last known position.
			Vector3 rest = new Vector3(net.f[o], net.f[o + 1], net.f[o + 2])
			             + new Vector3(net.f[o + 3], net.f[o + 4], net.f[o + 5]) * 0.05f;
			float rate = 14f;
			// Only the carrier's own client has local authority, so only that client follows its
			// live aim through CarryFoot; others follow replicated data.
			if (state == StCarried)
			{
				var carrier = BodyById(unchecked((uint)net.i[slot]));
				if (carrier && carrier.hasEffectiveAuthority)
				{
					rest = CarryFoot(carrier, slot);
					rate = 40f;
				}
			}
			// A slot not updated for over 0.5 s jumps straight to the target instead of sliding in
			// from a stale spot.
			if (Time.time - shownAt[slot] > 0.5f) shownProp[slot] = rest;
			// Frame-rate-independent easing: at 60 fps a rate of 14 closes about 21% of the gap
			// per frame and a rate of 40 about 49%.
			shownProp[slot] = Vector3.Lerp(shownProp[slot], rest, 1f - Mathf.Exp(-rate * Time.deltaTime));
			shownAt[slot] = Time.time;
			p = shownProp[slot];
			return true;
		}

		public override void BuildProp(Transform visual, int slot, int state)
		{
			// The unsigned cast also rejects negative slots.
			if ((uint)slot >= PropCount) return;
			// Recorded so PropRadius can widen the interaction radius while the prop is carried.
			builtState[slot] = state;
			PropModel(visual, slot);
			// A carried prop gets a blue light and a faint glow sphere around its centre, a
			// resting one a warm light above it, and a flying one neither.
			if (state == StCarried)
			{
				Fx.Light(visual, Vector3.up * HalfH[slot], PhysBlue, 14f, 3f);
				Fx.NoShadows(Fx.Ball(visual, Vector3.up * HalfH[slot], HalfH[slot] + 1.1f,
					Fx.Glow(new Color(PhysBlue.r, PhysBlue.g, PhysBlue.b, 0.16f)), 8, 12));
			}
			else if (state == StRest)
				Fx.Light(visual, Vector3.up * (HalfH[slot] * 2f + 1f), new Color(1f, .9f, .7f), 7f, 1f);
		}

		public override void UpdateProp(Transform prop, int slot, int state, GauntletNet net)
		{
			// Expects the host to have placed BuildProp's visual under a child named Visual;
			// without the path match nothing animates.
			var model = prop.Find("Visual/Prop" + slot + "/Model");
			if (!model) return;
			// Flying props tumble at 540 degrees per second about a tilted axis; otherwise they
			// ease back upright at rate 10.
			if (state == StFlying) model.Rotate(new Vector3(0.6f, 0.3f, 1f), 540f * Time.deltaTime, Space.Self);
			else model.localRotation = Quaternion.Slerp(model.localRotation, Quaternion.identity, 1f - Mathf.Exp(-10f * Time.deltaTime));
			if (slot == 3)
			{
				var blade = model.Find("Blade");
				// The sawblade keeps turning at 90 degrees per second at rest and 900 when carried
				// or flying.
				if (blade) blade.Rotate(Vector3.forward, (state == StRest ? 90f : 900f) * Time.deltaTime, Space.Self);
			}
		}

		// ============================================================ HUD
		public override void UpdateHud(GauntletHud hud, GauntletNet net, CharacterBody me)
		{
			// carrying ends up as the last slot whose carrier id matches the local body; the
			// server lets a body hold one prop at a time.
			int kills = net.i[I_Kills], carrying = -1;
			if (me) for (int i = 0; i < PropCount; i++) if (net.i[i] == unchecked((int)me.netId.Value)) carrying = i;
			hud.Line(carrying >= 0
				? $"Prop kills: <b>{kills}</b>  ·  holding the <color=#4DA6FF>{PropNames[carrying]}</color> - aim at Cocoa and press <b>Interact</b> to THROW"
				: $"Prop kills: <b>{kills}</b>  ·  <b>Interact</b> a prop to grab it with the physgun, <b>Interact</b> again to throw it");
			float cd = net.f[F_Cooldown];
			// The bar fills as the cooldown runs out: 7.5 s left gives 1 - 7.5 / 10 = 0.25.
			if (cd > 0.05f) hud.Bar(0, $"Recalculating physics... {cd:0.0}s", 1f - cd / KillCooldown, new Color(0.6f, 0.6f, 0.7f));
			else hud.Bar(0, "Cocoa's hitbox: READY FOR PROP KILL", 1f, Magenta);
		}

		/// <summary>
		/// Event kinds match the Ev constants the server raises through ctx.Event; the a and b
		/// arguments are not used here.
		/// </summary>
		public override void OnEvent(int kind, Vector3 p, float a, int b)
		{
			switch (kind)
			{
				case EvGrab: Vfx.Burst(p + Vector3.up * 2f, PhysBlue, Color.white, 24, new Vector2(3f, 8f), new Vector2(.3f, .7f), new Vector2(.3f, .6f)); break;
				case EvThrow: Vfx.Burst(p + Vector3.up * 2f, PhysBlue, Color.white, 40, new Vector2(6f, 16f), new Vector2(.3f, .8f), new Vector2(.3f, .6f)); Vfx.Flash(p + Vector3.up * 2f, PhysBlue, 20f, 5f, 0.3f); break;
				case EvPropKill:
					GauntletHud.Say("PROP KILL!", Magenta, 2.2f);
					Fx.Boom(p, 8f, Magenta);
					Vfx.Burst(p, Color.black, Magenta, 80, new Vector2(8f, 22f), new Vector2(.6f, 1.6f), new Vector2(.6f, 1.2f));
					break;
				case EvLand: Vfx.Burst(p + Vector3.up * 0.5f, new Color(0.9f, 0.7f, 0.45f), Color.white, 16, new Vector2(2f, 6f), new Vector2(.5f, 1.2f), new Vector2(.4f, .8f)); break;
				case EvRespawn: Vfx.Burst(p + Vector3.up * 2f, Magenta, Color.white, 30, new Vector2(3f, 9f), new Vector2(.4f, 1f), new Vector2(.4f, .8f)); Vfx.LightPillar(p, 2f, 0.8f); break;
				case EvClang:
					GauntletHud.Say("*clang* (physics still recalculating)", new Color(0.7f, 0.7f, 0.8f), 1.4f);
					Fx.Boom(p, 3f, Color.white);
					break;
			}
		}

		// ============================================================ server physics

		const int F_Prop = 0;     // prop i: position at i*6, velocity at i*6+3
		/// <summary>
		/// Right after the five props' 5 * 6 = 30 floats.
		/// </summary>
		const int F_Cooldown = 30;
		/// <summary>
		/// A value of 0 means the prop has no carrier.
		/// </summary>
		const int I_Carrier = 0;  // 0..4 carrier netId per prop
		/// <summary>
		/// Incremented only by a successful prop kill in Bonk.
		/// </summary>
		const int I_Kills = 5;

		/// <summary>
		/// Event kinds sent from server to clients and decoded in OnEvent.
		/// </summary>
		const int EvGrab = 1, EvThrow = 2, EvPropKill = 3, EvLand = 4, EvRespawn = 5, EvClang = 6;

		/// <summary>
		/// Server-side truth for each prop, copied into the net arrays by WriteProps.
		/// </summary>
		readonly Vector3[] pos = new Vector3[PropCount], vel = new Vector3[PropCount];
		readonly CharacterBody[] carrier = new CharacterBody[PropCount];
		/// <summary>
		/// Limits each throw to one hit test against the boss; Release clears it.
		/// </summary>
		readonly bool[] hitThisThrow = new bool[PropCount];
		/// <summary>
		/// Credited by name in the kill message; set to null for drops.
		/// </summary>
		readonly CharacterBody[] thrower = new CharacterBody[PropCount];
		/// <summary>
		/// Per-body debounce: OnInteract ignores a body for 0.35 s after its last attempt.
		/// </summary>
		readonly Dictionary<CharacterBody, float> useCooldown = new Dictionary<CharacterBody, float>();
		/// <summary>
		/// Server time from which a hit counts as a prop kill again.
		/// </summary>
		float killReadyAt;

		public override void ServerStart(RealmContext ctx)
		{
			// Clears all server state so a restart begins with every prop at rest on its start
			// spot and no carriers.
			useCooldown.Clear();
			killReadyAt = 0f;
			var net = ctx.Net;
			for (int i = 0; i < PropCount; i++)
			{
				pos[i] = StartSpots[i]; vel[i] = Vector3.zero; carrier[i] = null;
				thrower[i] = null; hitThisThrow[i] = false; if (net) net.i[i] = 0;
				ctx.SpawnProp(i, pos[i], StRest, i * 37f);
			}
			if (net) WriteProps(net);
		}

		/// <summary>
		/// Writes six floats per prop, position then velocity, then marks the net object dirty.
		/// </summary>
		void WriteProps(GauntletNet net)
		{
			for (int i = 0; i < PropCount; i++)
			{
				int o = i * 6;
				net.f[o] = pos[i].x; net.f[o + 1] = pos[i].y; net.f[o + 2] = pos[i].z;
				net.f[o + 3] = vel[i].x; net.f[o + 4] = vel[i].y; net.f[o + 5] = vel[i].z;
			}
			net.Dirty();
		}

		public override void ServerUpdate(RealmContext ctx, float dt)
		{
			var net = ctx.Net; if (!net) return;
			// Props land on the realm's centre height.
			float floor = Realm.Center.y;
			for (int i = 0; i < PropCount; i++)
			{
				var prop = ctx.Prop(i); if (!prop) continue;
				if (prop.state == StCarried)
				{
					var c = carrier[i];
					// A missing or dead carrier drops the prop as a flying prop with zero velocity
					// and no thrower, so no throw event fires and it falls from where it was held.
					if (!c || !c.healthComponent || !c.healthComponent.alive) { Release(ctx, i, Vector3.zero, null); continue; }
					// The server also keeps a carried prop on its carrier's aim so its position is
					// always current when it is thrown.
					pos[i] = CarryFoot(c, i);
					vel[i] = Vector3.zero;
				}
				else if (prop.state == StFlying)
				{
					// The position from before this step is kept to tell which side the prop
					// entered the building from.
					Vector3 before = pos[i];
					// Velocity is updated before position, so gravity affects this tick's
					// movement.
					vel[i] += Vector3.down * Gravity * dt;
					pos[i] += vel[i] * dt;
					// the building is solid: a prop coming down from above lands on the roof, one
					// already inside respawns, and one hitting a wall loses its sideways speed and
					// drops straight down
					bool over = pos[i].x > BuildingMin.x && pos[i].x < BuildingMax.x && pos[i].z > BuildingMin.z && pos[i].z < BuildingMax.z;
					if (over && pos[i].y < BuildingMax.y)
					{
						// A prop that was above the roof lands on it at y 16, which InBuilding
						// does not count as inside, so Land keeps it there.
						if (before.y >= BuildingMax.y - 0.05f) { pos[i].y = BuildingMax.y; Land(ctx, i); continue; }
						// A prop already inside the box is sent home instead of being pushed out.
						if (InBuilding(before, 0f)) { Respawn(ctx, i); continue; }   // already embedded
						// A wall hit restores the old x and z and zeroes horizontal speed, while
						// the new y is kept so it slides straight down the wall.
						pos[i].x = before.x; pos[i].z = before.z; vel[i].x = 0f; vel[i].z = 0f;
					}

					var boss = ctx.Boss;
					// The test uses the prop's centre, so one throw can score at most once.
					if (boss && !hitThisThrow[i])
					{
						Vector3 d = pos[i] + Vector3.up * HalfH[i] - boss.corePosition;
						if (d.magnitude <= KillRadius) { hitThisThrow[i] = true; Bonk(ctx, i, d); }
					}
					Vector3 flat = pos[i] - Realm.Center; flat.y = 0f;
					// A prop below floor - 15 or more than R + 25 out horizontally respawns;
					// landing needs to be within R - 0.5, so one beyond the rim keeps falling
					// until it passes -15.
					if (pos[i].y < floor - 15f || flat.magnitude > Realm.R + 25f) Respawn(ctx, i);
					else if (pos[i].y <= floor && vel[i].y <= 0f && flat.magnitude <= Realm.R - 0.5f) { pos[i].y = floor; Land(ctx, i); }
				}
			}
			// The remaining cooldown is published for the HUD bar, clamped at 0.
			float cd = Mathf.Max(0f, killReadyAt - ctx.Time);
			net.f[F_Cooldown] = cd;
			WriteProps(net);
		}

		/// <summary>A thrown prop hit Cocoa: it bounces off, and unless the cooldown is still running
		/// it's a PROP KILL - damage, a 2s stun and exposure.</summary>
		void Bonk(RealmContext ctx, int k, Vector3 d)
		{
			var boss = ctx.Boss;
			// Points from the boss core to the prop centre, falling back to straight up when the
			// two are within 0.1.
			Vector3 n = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.up;
			// Reflects the velocity off that direction, keeps 35% and adds 8 upward: a head-on (0,
			// 0, 55) becomes (0, 0, -19.25) plus (0, 8, 0).
			vel[k] = Vector3.Reflect(vel[k], n) * 0.35f + Vector3.up * 8f;
			// Moves the prop's centre to 6.7 from the core, just outside the kill radius, and then
			// keeps its foot no lower than the floor.
			pos[k] = boss.corePosition + n * (KillRadius + 0.2f) - Vector3.up * HalfH[k];
			pos[k].y = Mathf.Max(pos[k].y, Realm.Center.y);
			// During the cooldown the prop still bounces but only clangs; hitThisThrow is already
			// set, so this throw cannot score later.
			if (ctx.Time < killReadyAt) { ctx.Event(EvClang, boss.corePosition); return; }
			killReadyAt = ctx.Time + KillCooldown;
			ctx.Net.i[I_Kills]++;
			ctx.Event(EvPropKill, boss.corePosition);
			string who = thrower[k] ? thrower[k].GetUserName() : "Someone";
			ctx.Damage(0.06f, "<color=#FF33FF><size=115%>PROP KILL!</size></color> <style=cIsDamage>" + who + " beans ERROR Cocoa with the " + PropNames[k] + ".</style>");
			ctx.Stun(2f, CocoaAnimator.Pose.Dazed);
			ctx.Expose(3f, 2.5f);
		}

		void Land(RealmContext ctx, int k)
		{
			// A landing point inside the building sends the prop back to its start spot.
			if (InBuilding(pos[k], 0f)) { Respawn(ctx, k); return; } // never settle inside the computer shop
			vel[k] = Vector3.zero; ctx.SetPropState(k, StRest); ctx.Event(EvLand, pos[k]);
		}

		void Respawn(RealmContext ctx, int k)
		{
			// Clears the carrier both locally and in the net array so clients stop drawing a beam.
			pos[k] = StartSpots[k]; vel[k] = Vector3.zero; carrier[k] = null;
			ctx.Net.i[k] = 0; ctx.SetPropState(k, StRest); ctx.Event(EvRespawn, pos[k]);
		}

		void Release(RealmContext ctx, int k, Vector3 v, CharacterBody by)
		{
			// Used both for throws and for drops; resetting hitThisThrow gives each release one
			// fresh hit test.
			carrier[k] = null; ctx.Net.i[k] = 0; thrower[k] = by; hitThisThrow[k] = false; vel[k] = v;
			ctx.SetPropState(k, StFlying);
			if (by) ctx.Event(EvThrow, pos[k]);
			ctx.Net.Dirty();
		}

		public override void OnInteract(RealmContext ctx, RealmProp prop, CharacterBody who)
		{
			int k = prop.slot; if (k < 0 || k >= PropCount || !who || !ctx.Net) return;
			// The debounce is refreshed before the state checks, so even a refused attempt
			// restarts the 0.35 s wait.
			if (useCooldown.TryGetValue(who, out float at) && ctx.Time < at) return;
			useCooldown[who] = ctx.Time + 0.35f;
			if (prop.state == StRest)
			{
				// A body already holding any prop cannot grab a second.
				for (int i = 0; i < PropCount; i++) if (carrier[i] == who) return; // one prop at a time
				carrier[k] = who; ctx.Net.i[k] = unchecked((int)who.netId.Value);
				ctx.SetPropState(k, StCarried); ctx.Event(EvGrab, pos[k]); ctx.Net.Dirty();
			}
			else if (prop.state == StCarried && carrier[k] == who)
			{
				// Normalised so ThrowSpeed holds whatever the input bank returns.
				Vector3 aim = who.inputBank ? who.inputBank.aimDirection : who.transform.forward;
				Release(ctx, k, aim.normalized * ThrowSpeed + Vector3.up * ThrowUp, who);
			}
		}

		/// <summary>
		/// Drops body references so the server holds no carriers or throwers between runs.
		/// </summary>
		public override void ServerEnd(RealmContext ctx) { useCooldown.Clear(); for (int i = 0; i < PropCount; i++) { carrier[i] = null; thrower[i] = null; } }

		public override void AutoTest(RealmContext ctx, CharacterBody player, float t)
		{
			if (!ctx.Net) return;
			// self-test: grab prop 0, then throw it at Cocoa
			var p0 = ctx.Prop(0);
			// The debounce is removed so each test call can grab at once.
			if (p0 && p0.state == StRest) { useCooldown.Remove(player); OnInteract(ctx, p0, player); }
			else if (p0 && p0.state == StCarried && ctx.Boss)
			{
				// Clearing the cooldown lets the test throw count as a prop kill.
				killReadyAt = 0f;
				Vector3 o = pos[0] + Vector3.up * HalfH[0];
				// Aimed from the prop's centre straight at the boss core, with no upward bias.
				Release(ctx, 0, (ctx.Boss.corePosition - o).normalized * ThrowSpeed, player);
			}
			// self-test: fling the barrel out of the arena so it respawns
			var p1 = ctx.Prop(1);
			// Between 15 and 19 s, a resting barrel is launched at (0, 20, -80); it flies about
			// 1.6 s before dropping back to its launch height, covering some 128 units
			// horizontally.
			if (t > 15f && t < 19f && p1 && p1.state == StRest)
				Release(ctx, 1, new Vector3(0f, 20f, -80f), player);
		}

		// ============================================================ Cocoa attacks

		public override int AttackCount => 4;
		public override int SignatureKind => 0;
		public override float AttackInterval => 3.2f;
		public override int PickAttack(RealmContext ctx, CharacterBody target, float dist)
		{
			// Under 16 away: 45% spin, 20% slam, 20% rain, 15% yank; farther: 35% rain, 30% yank,
			// 20% slam, 15% spin.
			float r = Random.value;
			if (dist < 16f) return r < 0.45f ? 1 : r < 0.65f ? 3 : r < 0.85f ? 0 : 2;
			return r < 0.35f ? 0 : r < 0.65f ? 2 : r < 0.85f ? 3 : 1;
		}

		/// <summary>
		/// Any kind not listed becomes the slam.
		/// </summary>
		public override AttackScript MakeAttack(int kind) => kind switch
		{
			0 => new PropRain(),
			1 => new TPoseSpin(),
			2 => new PhysgunYank(),
			_ => new ErrorSlam(),
		};

		/// <summary>A falling prop body for the attacks: the gmod model, no shadows, no collider,
		/// cleaned up after 10s.</summary>
		static GameObject FallingProp(int kind)
		{
			// Detached from any parent, so the attack's strike decides where it goes.
			var go = PropModel(null, kind);
			Fx.NoShadows(go);
			Object.Destroy(go, 10f);
			return go;
		}

		// ============================================================ PROP RAIN
		sealed class PropRain : AttackScript
		{
			public override float Duration => 3.6f;
			public override void Enter()
			{
				Pose(CocoaAnimator.Pose.Bark, 1.2f, 0.5f);
				var rn = Rng(0);
				// Falls back to the single point A when no target points are given.
				Vector3[] targets = Points.Length > 0 ? Points : new[] { A };
				for (int i = 0; i < targets.Length; i++)
					for (int n = 0; n < 4; n++)
					{
						// Targets without a velocity entry are not led.
						Vector3 v = i < Velocities.Length ? Velocities[i] : Vector3.zero;
						// Leads each target by its velocity over 0.4, 0.7, 1.0 and 1.3 s and
						// scatters by up to 7 on each axis: two targets give eight falling props.
						Vector3 g = OnPlatform(Ground(targets[i]) + v * (0.4f + n * 0.3f) + new Vector3(Range(rn, -7f, 7f), 0f, Range(rn, -7f, 7f)), 3f);
						int kind = rn.Next(PropCount);
						// Impacts land near 1.4, 1.8, 2.2 and 2.6 s with up to 0.25 jitter, each
						// shown 1.1 s ahead.
						float at = 1.4f + n * 0.4f + Range(rn, 0f, 0.25f);
						Strikes.Add(new Strike { At = at, Pos = g, Radius = 4.5f, Coef = 2.4f, Color = Magenta,
							Shown = at - 1.1f, Visual = () => FallingProp(kind),
							FallHeight = 50f, Travel = 0.9f, Spin = 360f,
							OnImpact = q => Vfx.Burst(q + Vector3.up, Magenta, Color.black, 30, new Vector2(4f, 12f), new Vector2(.5f, 1.1f), new Vector2(.5f, 1f)) });
					}
			}
			/// <summary>
			/// Holds the boss still every tick and barks once when Passed reports 0.3 s.
			/// </summary>
			public override void Fixed(float t) { Stop(); if (Passed(0.3f)) { Bark(1f, 0.7f, true); Sound("Play_UI_item_pickup"); } }
		}

		// ============================================================ T-POSE SPIN
		sealed class TPoseSpin : AttackScript
		{
			/// <summary>
			/// Duration is 0.9 + 2.5 + 0.4 = 3.8 s.
			/// </summary>
			const float WindUp = 0.9f, SpinTime = 2.5f, Reach = 8f;
			Vector3 from, to;
			GameObject bar;
			public override float Duration => WindUp + SpinTime + 0.4f;
			public override void Enter()
			{
				from = Ground(B);
				Vector3 f = Flat(A - from);
				// A target within 2 of the start, where the squared length is under 4, is replaced
				// by 10 along the current facing.
				if (f.sqrMagnitude < 4f) f = Fwd * 10f;
				// The path runs past the target by the reach, clamped to 15..45: a target 20 away
				// gives a 28-long spin.
				to = OnPlatform(from + f.normalized * Mathf.Clamp(f.magnitude + Reach, 15f, 45f), Reach);
				// the spin path and its reach shown up front
				Keep(Fx.Strip(from, to, 16f, new Color(Magenta.r, Magenta.g, Magenta.b, 0.3f)));
				Keep(CosmicFx.Ring(from, Reach, Magenta, 0f));
				Pose(CocoaAnimator.Pose.Spin, Duration, 0.5f);
				// his arms raised into a T: one long bar along the spin arm, spinning with him
				bar = Keep(new GameObject("TPose"));
				Fx.Box(bar.transform, Vector3.zero, new Vector3(Reach * 2f, 1.3f, 1.3f), MissingTex(4), null, false);
				Fx.NoShadows(bar);
				Sound("Play_merc_m2_uppercut");
			}
			public override void Frame(float t)
			{
				// Spin speed ramps from 0 to 500 over the windup, holds at 1100 while travelling
				// and drops to 0 afterwards.
				if (Anim) Anim.spinSpeed = t < WindUp ? t / WindUp * 500f : t < WindUp + SpinTime ? 1100f : 0f;
				// The T bar follows the body 1.5 below its position and yaws with time to match
				// the spin.
				if (bar) { bar.transform.position = Pos + Vector3.down * 1.5f; bar.transform.rotation = Quaternion.Euler(0f, t * (t < WindUp ? 200f : 1100f), 0f); }
			}
			public override void Fixed(float t)
			{
				// Holds still until the windup ends and again once the path is done.
				if (t < WindUp) { Stop(); return; }
				float f = Mathf.Clamp01((t - WindUp) / SpinTime);
				if (f >= 1f) { Stop(); return; }
				Teleport(Vector3.Lerp(from, to, f));
				// Seven hits at 1.05, 1.40 and so on to 3.15 s, all inside the 0.9 to 3.4 s travel
				// window.
				for (int i = 0; i < 7; i++)
					if (Passed(1.05f + i * 0.35f))
					{
						HitRadius(Foot, Reach, 1.6f, 1800f, 0f, 12f);
						Vfx.Burst(Foot + Vector3.up * 2f, Magenta, Color.black, 14, new Vector2(4f, 10f), new Vector2(.5f, 1f), new Vector2(.3f, .6f));
					}
			}
			/// <summary>
			/// Restores the spin speed in case the attack ends early.
			/// </summary>
			public override void Exit() { if (Anim) Anim.spinSpeed = 0f; }
		}

		// ============================================================ GRAVITY GUN YANK
		sealed class PhysgunYank : AttackScript
		{
			public override float Duration => 3.8f;
			LineRenderer beam;
			readonly List<GameObject> hover = new List<GameObject>();
			readonly List<float> launch = new List<float>();
			public override void Enter()
			{
				Pose(CocoaAnimator.Pose.Bark, 1.0f, 0.5f);
				Vector3[] th = Points.Length > 0 ? Points : new[] { A };
				// Two or three props; with a single target, i % 1 sends both at it, led by
				// different times.
				int count = Mathf.Clamp(th.Length, 2, 3);
				beam = Fx.Line(new Color(PhysBlue.r, PhysBlue.g, PhysBlue.b, 0.9f), 0.5f);
				Keep(beam.gameObject);
				for (int i = 0; i < count; i++)
				{
					int src = i % th.Length;
					Vector3 v = src < Velocities.Length ? Velocities[src] : Vector3.zero;
					Vector3 g = OnPlatform(Ground(th[src]) + v * (0.8f + i * 0.4f), 3f);
					// Impacts at 1.9, 2.5 and 3.1 s, with each hover prop removed 0.6 s earlier.
					float at = 1.9f + i * 0.6f;
					// the prop hovers above his head for the whole windup and is swapped for the
					// flying strike visual when it launches
					Vector3 start = Head() + Vector3.up * 8f + Vector3.right * (i - (count - 1) * 0.5f) * 5f;
					var h = Keep(PropModel(null, 0));
					h.transform.position = start + Vector3.down * HalfH[0];
					h.transform.localScale = Vector3.one * 1.3f;
					Fx.Light(h.transform, Vector3.up * HalfH[0], PhysBlue, 10f, 2f);
					hover.Add(h); launch.Add(at - 0.6f);
					Strikes.Add(new Strike { At = at, Pos = g, Radius = 6f, Coef = 3.4f, Color = PhysBlue,
						Shown = 0.5f, Travel = 0.6f, Arc = 7f, Spin = 500f,
						From = start + Vector3.down * HalfH[0],
						Visual = () => { var m = PropModel(null, 0); m.transform.localScale = Vector3.one * 1.3f; Fx.NoShadows(m); Object.Destroy(m, 10f); return m; },
						OnImpact = q => Vfx.Burst(q + Vector3.up, Wood, Color.white, 40, new Vector2(5f, 14f), new Vector2(.5f, 1.2f), new Vector2(.5f, 1f)) });
				}
			}
			public override void Frame(float t)
			{
				GameObject first = null;
				for (int i = 0; i < hover.Count; i++)
				{
					var o = hover[i]; if (!o) continue;
					// At launch the hover copy is destroyed and the strike's own visual takes
					// over.
					if (t >= launch[i]) { Object.Destroy(o); continue; }
					// Each prop grows in over 0.5 s, starting 0.15 s after the one before.
					float shown = Mathf.Clamp01((t - i * 0.15f) / 0.5f);
					// grows into existence while it turns slowly
					o.transform.localScale = Vector3.one * 1.3f * Mathf.Max(0.05f, shown);
					o.transform.Rotate(Vector3.up, 90f * Time.deltaTime, Space.World);
					// The beam connects to the first prop still hovering and is hidden once none
					// remain.
					if (!first) first = o;
				}
				if (beam)
				{
					beam.enabled = first != null;
					if (first) CosmicFx.SetBeam(beam, Head(), first.transform.position + Vector3.up * HalfH[0], 0.5f, 0.3f);
				}
			}
			public override void Fixed(float t)
			{
				Stop();
				// Turns only when A differs from B.
				if (A != B) Face(A, 220f);
				if (Passed(0.3f)) Sound("Play_voidRaid_superLaser_start");
				// bark as each hovering prop launches
				for (int i = 0; i < launch.Count; i++)
					if (Passed(launch[i])) { Anim?.Bark(); Sound("Play_merc_sword_impact"); }
			}
		}

		// ============================================================ ERROR SLAM
		sealed class ErrorSlam : AttackScript
		{
			const float SlamAt = 1.9f;
			/// <summary>
			/// The block falls for 0.75 s, lands at 1.9 s and the attack lasts 3.3 s in all.
			/// </summary>
			public override float Duration => SlamAt + 1.4f;
			public override void Enter()
			{
				Pose(CocoaAnimator.Pose.Bark, 1.4f, 0.5f);
				Vector3 G = OnPlatform(Ground(A), 6f);
				Strikes.Add(new Strike { At = SlamAt, Pos = G, Radius = 10f, Coef = 4.5f, Color = ErrorRed,
					Shown = 0f, FallHeight = 55f, Travel = 0.75f, KeepVisual = true,
					Visual = () =>
					{
						var o = new GameObject("ErrorBlock");
						// The box spans y 0 to 6 so it sits on the ground at impact, with one
						// label on its -z face and one floating above.
						Fx.Box(o.transform, new Vector3(0f, 3f, 0f), new Vector3(13f, 6f, 13f), Fx.Mat(ErrorRed, 0.4f, 1.2f), null, false);
						Fx.Text(o.transform, new Vector3(0f, 3f, -6.6f), "<b>ERROR</b>", Color.white, 3.2f, false);
						Fx.Text(o.transform, new Vector3(0f, 8.5f, 0f), "<b>ERROR</b>", ErrorRed, 3f, true);
						Fx.NoShadows(o); Object.Destroy(o, 10f);
						return o;
					},
					OnImpact = q =>
					{
						CosmicFx.Shockwave(q + Vector3.up, ErrorRed, 16f, 0.5f);
						Vfx.Burst(q + Vector3.up * 2f, ErrorRed, Color.black, 90, new Vector2(8f, 22f), new Vector2(.6f, 1.6f), new Vector2(.6f, 1.2f));
					} });
				// Along with the radius-10 impact, a ring grows at 30 per second out to 28, taking
				// about 0.93 s to get there.
				Waves.Add(new RingWave { At = SlamAt, Center = G, Speed = 30f, MaxRadius = 28f, Height = 1.5f, Coef = 1.8f, Color = ErrorRed });
				// A floating marker over the landing spot from the start gives warning before the
				// block drops.
				Keep(Fx.Text(null, G + Vector3.up * 6f, "<b>ERROR</b>", ErrorRed, 2.5f, true).gameObject);
			}
			public override void Fixed(float t)
			{
				Stop();
				if (A != B) Face(A, 200f);
				if (Passed(0.4f)) Bark(1f, 0.6f, true);
				if (Passed(SlamAt)) Sound("Play_vagrant_R_explode");
			}
		}
	}
}
