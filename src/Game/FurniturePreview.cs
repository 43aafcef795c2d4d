using System;
using System.Collections.Generic;
using UnityEngine;

namespace LCF.Game;

/// <summary>
/// Ship-local floor outlines of the ship's furniture. In game they are read from the placed objects
/// themselves. Otherwise they come from saved poses where there are any and from built-in defaults elsewhere.
/// </summary>
public static class FurniturePreview {
	public sealed class Piece {
		public string Id;
		public string Name;
		/// <summary>Ship-local X/Z outline, convex, in order, already rotated with its item.</summary>
		public Vector2[] Corners;
	}

	static readonly Template[] Defaults = [
		new("Cupboard", new(-4.374362f, 1.395984f, -5.079001f), new(-90, 0, 0), new(-1.105f, -0.505f, -1.39f), new(1.105f, 0.505f, 1.39f)),
		new("File Cabinet", new(6.010186f, 0.838392f, -3.750496f), new(-90, 0, 0), new(-0.755f, -0.415f, -0.87f), new(0.755f, 0.415f, 0.87f)),
		new("Light switch", new(0.993536f, 1.417171f, -4.236f), new(-90, 180, 0), new(-0.14f, -0.03f, -0.19f), new(0.14f, 0.03f, 0.19f)),
		new("Bunkbeds", new(8.200735f, 2.165909f, -4.045193f), new(-90, 0, 0), new(-1.54811f, -0.714983f, -2.201925f), new(1.548110f, 0.714983f, 2.201925f)),
		new("Terminal", new(6.184906f, 1.69517f, -8.87743f), new(-90, 90, 0), new(-0.404735f, -1.1152f, -1.701647f), new(1.064863f, 1.1152f, 1.701647f)),
	];

	sealed class Template {
		internal string Name;
		internal Vector3 Position;
		internal Vector3 Rotation;
		internal Vector3 Min;
		internal Vector3 Max;

		internal Template(string name, Vector3 position, Vector3 rotation, Vector3 min, Vector3 max) {
			Name = name;
			Position = position;
			Rotation = rotation;
			Min = min;
			Max = max;
		}
	}

	/// <summary>Preview for the current state. The live one wins whenever there is one.</summary>
	public static List<Piece> Read() {
		StartOfRound round = StartOfRound.Instance;
		if (GameDirector.InGame && round != null && round.elevatorTransform != null && round.unlockablesList?.unlockables != null) {
			return ReadLive(round);
		}

		// Saved poses for any item that has one, defaults otherwise.
		Dictionary<string, FurnitureLayout.SavedPlacement> saved = new(StringComparer.Ordinal);
		foreach (var placement in FurnitureLayout.ReadSaved()) {
			// A repeated name keeps the last saved placement, and names are matched
			// case-sensitively.
			saved[placement.Name] = placement;
		}

		List<Piece> result = new();
		foreach (Template item in Defaults) {
			saved.TryGetValue(item.Name, out FurnitureLayout.SavedPlacement placement);
			// Removing each default's entry leaves only saved items without a default for the loop
			// below.
			saved.Remove(item.Name);

			if (placement.Stored) {
				continue;     // stored items are not shown
			}
			Vector3 position = placement.HasPose ? placement.Position : item.Position;
			Vector3 rotation = placement.HasPose ? placement.Rotation : item.Rotation;
			Vector3 min = item.Min;
			// For game versions 1 to 40 the terminal box is made symmetric in x.
			if (item.Name == "Terminal" && Compat.GameVersion > 0 && Compat.GameVersion <= 40) {
				min.x = -1.064863f;
			}
			Add(result, item.Name, Box(min, item.Max, p => position + Quaternion.Euler(rotation) * p));
		}

		// A saved item without a default still shows as a small square at its position.
		foreach (FurnitureLayout.SavedPlacement extra in saved.Values) {
			if (extra.Stored || !extra.HasPose) {
				continue;
			}
			Vector3 p = extra.Position;
			// Square 0.6 wide around the saved position, counter-clockwise in X/Z.
			Add(result, extra.Name, [
				new(p.x - .3f, p.z - .3f), new(p.x + .3f, p.z - .3f), new(p.x + .3f, p.z + .3f), new(p.x - .3f, p.z + .3f),
			]);
		}
		return result;
	}

	static List<Piece> ReadLive(StartOfRound round) {
		List<Piece> result = new();
		Transform ship = round.elevatorTransform;
		List<UnlockableItem> list = round.unlockablesList.unlockables;

		// Inactive objects are included as well.
		foreach (PlaceableShipObject placed in UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>(true)) {
			if (placed == null || placed.parentObject == null) {
				continue;
			}
			bool registered = placed.unlockableID >= 0 && placed.unlockableID < list.Count;
			UnlockableItem item = registered ? list[placed.unlockableID] : null;
			if (item == null || item.inStorage || string.IsNullOrEmpty(item.unlockableName)
				|| !placed.parentObject.transform.IsChildOf(ship)) {
				continue;     // stored away, or outside the ship
			}
			Collider collider = placed.placeObjectCollider;
			if (collider == null) {
				continue;
			}

			if (collider is BoxCollider box) {
				// Transform the collider's own local box corners into ship space, so a rotated box keeps its shape.
				Vector3 half = box.size * 0.5f;
				Add(result, item.unlockableName, Box(box.center - half, box.center + half,
					p => ship.InverseTransformPoint(box.transform.TransformPoint(p))));
				continue;
			}
			// Other colliders use the world-axis bounds, so after moving into ship space the
			// outline can be larger than the shape.
			Bounds bounds = collider.bounds;
			Add(result, item.unlockableName, Box(bounds.min, bounds.max, ship.InverseTransformPoint));
		}
		return result;
	}

	static Vector2[] Box(Vector3 min, Vector3 max, Func<Vector3, Vector3> transform) {
		Vector2[] points = new Vector2[8];
		for (int corner = 0; corner < points.Length; corner++) {
			// Bit 0 of corner picks x, bit 1 picks y and bit 2 picks z, covering all eight box
			// corners.
			Vector3 world = transform(new Vector3((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y,
				(corner & 4) == 0 ? min.z : max.z));
			if (!Finite(world.x) || !Finite(world.y) || !Finite(world.z)) {
				// One non-finite corner discards the whole outline, and Add then skips the item.
				return Array.Empty<Vector2>();
			}
			points[corner] = new(world.x, world.z);
		}
		return Hull(points);
	}

	static void Add(List<Piece> result, string name, Vector2[] corners) {
		if (corners.Length < 3) {
			return;
		}
		// Id equals the name, so two pieces of the same item share an Id.
		result.Add(new Piece { Id = name, Name = name, Corners = corners });
	}

	/// <summary>Convex hull by monotone chain, counter-clockwise from the lowest-x-then-y point.</summary>
	static Vector2[] Hull(Vector2[] points) {
		Array.Sort(points, (a, b) => a.x == b.x ? a.y.CompareTo(b.y) : a.x.CompareTo(b.x));
		List<Vector2> unique = new();
		foreach (Vector2 point in points) {
			// Only neighbours in sort order are compared, and points within .00001 are merged, so
			// an upright box's top and bottom corners collapse to four.
			if (unique.Count == 0 || Math.Abs(point.x - unique[^1].x) > .00001f || Math.Abs(point.y - unique[^1].y) > .00001f) {
				unique.Add(point);
			}
		}
		if (unique.Count < 3) {
			return Array.Empty<Vector2>();
		}
		List<Vector2> hull = new();
		foreach (Vector2 point in unique) {
			// The "<= .000001f" test drops collinear points as well as clockwise turns, so the
			// hull keeps only true corners.
			while (hull.Count >= 2 && Cross(hull[^2], hull[^1], point) <= .000001f) {
				hull.RemoveAt(hull.Count - 1);
			}
			hull.Add(point);
		}
		// The upper chain never pops below this count, so it cannot remove points of the lower
		// chain.
		int floor = hull.Count;
		for (int i = unique.Count - 2; i >= 0; i--) {
			Vector2 point = unique[i];
			while (hull.Count > floor && Cross(hull[^2], hull[^1], point) <= .000001f) {
				hull.RemoveAt(hull.Count - 1);
			}
			hull.Add(point);
		}
		// The last point added is the first point again, so it is dropped to keep each corner
		// once.
		hull.RemoveAt(hull.Count - 1);
		return hull.ToArray();
	}

	static float Cross(Vector2 a, Vector2 b, Vector2 c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
	static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
