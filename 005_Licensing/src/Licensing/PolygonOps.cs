/*
 * Cleans and analyses 2D triangle meshes given as arrays of Point2 corners, mostly through
 * union-find merges, edge-keyed adjacency and breadth-first flood fills. Every method that starts
 * from raw points welds them by rounding X and Y times 100000 to long keys, so corners whose
 * rounded coordinates match become one vertex. CollapseShortEdges and FlipEdges repair a mesh.
 * SplitIntoPatches and ExtractOutlines first run SplitAtVertices so that points lying on other
 * triangles' edges become shared vertices, then work from edges shared by one or two faces.
 * OrientFaces and FaceComponents work on index triples, throwing InvalidOperationException unless
 * each edge is shared by exactly two faces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Licensing;
internal static class PolygonOps {
	/// <summary>
	/// Contracts at most one edge per pass: the shortest edge below tolerance, or twice tolerance
	/// when centreClusters is set, that passes the checks below. Each vertex carries the cluster of
	/// original points merged into it, and a contraction is accepted only if every cluster point
	/// stays within tolerance of the surviving position. distance defaults to Geometry.Distance.
	/// With more than 12000 welded points the input triangles are returned in a new list without
	/// any collapsing.
	/// </summary>
	internal static List<Point2[]> CollapseShortEdges(IReadOnlyList<Point2[]> triangles, double tolerance, Func<Point2, Point2, double> distance = null, bool centreClusters = false) {
		if (distance == null) {
			distance = Geometry.Distance;
		}
		List<Point2> points = new List<Point2>();
		Dictionary<(long, long), int> ids = new Dictionary<(long, long), int>();
		int[] parent = null;
		// The first point seen for a rounded key is the position stored for that id.
		int Index(Point2 point) {
			(long, long) key = ((long)Math.Round(point.X * 100000), (long)Math.Round(point.Y * 100000));
			if (!ids.TryGetValue(key, out int id)) {
				id = points.Count;
				ids.Add(key, id);
				points.Add(point);
			}
			return id;
		}
		// Union-find root lookup with path halving: each step points a vertex at its grandparent.
		int Find(int vertex) {
			for (; parent[vertex] != vertex; vertex = parent[vertex]) {
				parent[vertex] = parent[parent[vertex]];
			}
			return vertex;
		}
		List<int[]> faces = triangles.Select(t => t.Select(Index).ToArray()).ToList();
		// parent is sized only after every face is indexed, because Index grows points while faces
		// are built.
		parent = Enumerable.Range(0, points.Count).ToArray();
		List<Point2>[] clusters = points.Select(p => new List<Point2> { p }).ToArray();
		if (points.Count > 12000) {
			return triangles.ToList();
		}
		// One contraction per pass bounds the loop by points.Count; a pass that accepts no edge
		// ends it.
		for (int pass = 0; pass < points.Count; pass++) {
			// Re-maps faces to current roots and drops faces left with fewer than three distinct
			// vertices.
			faces = faces.Select(f => f.Select(Find).ToArray()).Where(f => f.Distinct().Count() == 3).ToList();
			List<(int, int, double)> edges = faces.SelectMany(f => new[]
				{
				(f[0], f[1]),
				(f[1], f[2]),
				(f[2], f[0])
				})
				.Select(e => (Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2)))
				.Distinct()
				.Select(e => (e.Item1, e.Item2, distance(points[e.Item1], points[e.Item2])))
				.Where(e => e.Item3 < (centreClusters ? (2 * tolerance) : tolerance))
				.OrderBy(e => e.Item3)
				.ToList();
			bool collapsed = false;
			foreach ((int, int, double) edge in edges) {
				// The lower id is tried as survivor first; the roles may be swapped below.
				int keep = edge.Item1;
				int drop = edge.Item2;
				List<int[]> touching = faces.Where(f => f.Contains(keep) || f.Contains(drop)).ToList();
				HashSet<int> keepNeighbours = touching.Where(f => f.Contains(keep)).SelectMany(f => f).Where(v => v != keep && v != drop)
					.ToHashSet();
				HashSet<int> dropNeighbours = touching.Where(f => f.Contains(drop)).SelectMany(f => f).Where(v => v != keep && v != drop)
					.ToHashSet();
				HashSet<int> sharedNeighbours = touching.Where(f => f.Contains(keep) && f.Contains(drop)).SelectMany(f => f).Where(v => v != keep && v != drop)
					.ToHashSet();
				// Link condition: vertices adjacent to both ends must be exactly the apexes of
				// faces that contain the edge; otherwise the edge is skipped.
				keepNeighbours.IntersectWith(dropNeighbours);
				if (!keepNeighbours.SetEquals(sharedNeighbours)) {
					continue;
				}
				List<Point2> merged = clusters[keep].Concat(clusters[drop]).ToList();
				// A merged cluster may hold at most 128 original points.
				if (merged.Count > 128) {
					continue;
				}
				Point2 survivor = points[keep];
				// Survivor choice: keep's position if it covers the cluster, else drop's position
				// with roles swapped, else, only with centreClusters, the centroid if it covers.
				// Example, tolerance 1: keep at (0,0), drop cluster {(0.5,0),(1.2,0)}; (1.2,0) is
				// 1.2 from keep, but every point is within 0.7 of (0.5,0), so (0.5,0) survives.
				if (merged.Any(p => distance(p, survivor) > tolerance)) {
					if (merged.All(p => distance(p, points[drop]) <= tolerance)) {
						int previousDrop = drop;
						int previousKeep = keep;
						drop = previousKeep;
						keep = previousDrop;
						survivor = points[keep];
					} else {
						if (!centreClusters) {
							continue;
						}
						survivor = new Point2(merged.Average(p => p.X), merged.Average(p => p.Y));
						if (merged.Any(p => distance(p, survivor) > tolerance)) {
							continue;
						}
					}
				}
				// True when a face that keeps three distinct vertices would change the sign of its
				// signed area; faces holding both ends vanish, and a zero area afterwards does not
				// count.
				bool Flips(int[] face) {
					int[] mapped = face.Select(v => v == drop ? keep : v).ToArray();
					if (mapped.Distinct().Count() < 3) {
						return false;
					}
					double before = Geometry.SignedArea(face.Select(v => points[v]).ToArray());
					double after = Geometry.SignedArea(mapped.Select(v => v == keep ? survivor : points[v]).ToArray());
					return before * after < 0;
				}
				// Commits the contraction and restarts the pass, since edge lengths and neighbours
				// have changed.
				if (!touching.Any(Flips)) {
					points[keep] = survivor;
					parent[drop] = keep;
					clusters[keep] = merged;
					collapsed = true;
					break;
				}
			}
			if (!collapsed) {
				break;
			}
		}
		// Maps faces to root positions and drops those whose Geometry.Area is 1e-10 or less.
		return faces.Select(f => f.Select(v => points[Find(v)]).ToArray()).Where(t => Geometry.Area(t) > 1e-10).ToList();
	}
	/// <summary>
	/// Builds an indexed mesh whose vertices are corners joined across shared edges, so coincident
	/// points on faces not linked by edges stay separate vertices. Negative-area triangles are
	/// reversed first. Union-find runs over corner slots numbered triangle*3 + corner. Throws when
	/// a triangle's corners share a rounded key or an edge is used by more than two triangles.
	/// </summary>
	internal static (List<Point2>, List<(int, int, int)>) BuildMesh(IReadOnlyList<Point2[]> source) {
		List<Point2[]> triangles = source.Select(t => Geometry.SignedArea(t) < 0 ? t.AsEnumerable().Reverse().ToArray() : t).ToList();
		Dictionary<(long, long), int> ids = new Dictionary<(long, long), int>();
		// These ids count distinct positions only; output vertices are assigned later from corner
		// roots.
		int Key(Point2 point) {
			(long, long) key = ((long)Math.Round(point.X * 100000), (long)Math.Round(point.Y * 100000));
			if (!ids.TryGetValue(key, out int id)) {
				ids.Add(key, id = ids.Count);
			}
			return id;
		}
		int[][] keys = triangles.Select(t => t.Select(Key).ToArray()).ToArray();
		int[] parent = Enumerable.Range(0, triangles.Count * 3).ToArray();
		int Find(int corner) {
			for (; parent[corner] != corner; corner = parent[corner]) {
				parent[corner] = parent[parent[corner]];
			}
			return corner;
		}
		void Union(int first, int second) {
			first = Find(first);
			second = Find(second);
			if (first != second) {
				parent[second] = first;
			}
		}
		int KeyOf(int corner) {
			return keys[corner / 3][corner % 3];
		}
		Dictionary<(int, int), List<(int, int)>> edges = new Dictionary<(int, int), List<(int, int)>>();
		for (int i = 0; i < triangles.Count; i++) {
			for (int j = 0; j < 3; j++) {
				int next = (j + 1) % 3;
				int from = keys[i][j];
				int to = keys[i][next];
				if (from == to) {
					throw new InvalidOperationException(Resources.Messages.Lr());
				}
				(int, int) key = (Math.Min(from, to), Math.Max(from, to));
				if (!edges.TryGetValue(key, out var list)) {
					edges.Add(key, list = new List<(int, int)>());
				}
				// Stores the directed edge as the pair of corner slots forming it.
				list.Add((i * 3 + j, i * 3 + next));
			}
		}
		foreach (KeyValuePair<(int, int), List<(int, int)>> edge in edges) {
			List<(int, int)> value = edge.Value;
			if (value.Count > 2) {
				throw new InvalidOperationException(Resources.Messages.LS());
			}
			// Joins the corners of a shared edge that sit at the same key. Example: A→B in
			// triangle 0 (slots 0,1) and B→A in triangle 1 (slots 4,5) starts at different keys,
			// so slot 0 joins 5 and 1 joins 4.
			if (value.Count == 2) {
				if (KeyOf(value[0].Item1) == KeyOf(value[1].Item1)) {
					Union(value[0].Item1, value[1].Item1);
					Union(value[0].Item2, value[1].Item2);
				} else {
					Union(value[0].Item1, value[1].Item2);
					Union(value[0].Item2, value[1].Item1);
				}
			}
		}
		List<Point2> points = new List<Point2>();
		Dictionary<int, int> vertices = new Dictionary<int, int>();
		// One output vertex per root, positioned at the first corner that reaches it.
		int Vertex(int corner) {
			int root = Find(corner);
			if (!vertices.TryGetValue(root, out var id)) {
				vertices.Add(root, id = points.Count);
				points.Add(triangles[corner / 3][corner % 3]);
			}
			return id;
		}
		List<(int, int, int)> faces = new List<(int, int, int)>();
		for (int k = 0; k < triangles.Count; k++) {
			faces.Add((Vertex(k * 3), Vertex(k * 3 + 1), Vertex(k * 3 + 2)));
		}
		return (points, faces);
	}
	/// <summary>
	/// Greedily flips the shared diagonal of two triangles when the poorer one scores below 0.01 on
	/// quality and the flip clearly raises the minimum. One flip per pass, with edges rebuilt each
	/// pass. Passes stop at 4096 or four times the face count, once face counts summed over passes
	/// exceed 5,000,000, or when a pass finds no flip.
	/// </summary>
	internal static List<Point2[]> FlipEdges(IReadOnlyList<Point2[]> triangles, Func<Point2, Point2, Point2, double> quality) {
		List<Point2> points = new List<Point2>();
		Dictionary<(long, long), int> ids = new Dictionary<(long, long), int>();
		int Index(Point2 point) {
			(long, long) key = ((long)Math.Round(point.X * 100000), (long)Math.Round(point.Y * 100000));
			if (!ids.TryGetValue(key, out int id)) {
				id = points.Count;
				points.Add(point);
				ids.Add(key, id);
			}
			return id;
		}
		double Quality(int[] face) {
			return quality(points[face[0]], points[face[1]], points[face[2]]);
		}
		Point2[] Corners(int[] face) {
			return face.Select(v => points[v]).ToArray();
		}
		List<int[]> faces = triangles.Select(t => t.Select(Index).ToArray()).ToList();
		long work = 0L;
		for (int pass = 0; pass < Math.Min(4096, faces.Count * 4); pass++) {
			if ((work += faces.Count) > 5000000) {
				break;
			}
			Dictionary<(int, int), List<int>> edges = new Dictionary<(int, int), List<int>>();
			for (int j = 0; j < faces.Count; j++) {
				int[] face = faces[j];
				for (int k = 0; k < 3; k++) {
					int from = face[k];
					int to = face[(k + 1) % 3];
					(int, int) key = (Math.Min(from, to), Math.Max(from, to));
					if (!edges.TryGetValue(key, out var list)) {
						edges.Add(key, list = new List<int>());
					}
					list.Add(j);
				}
			}
			bool flipped = false;
			foreach (KeyValuePair<(int, int), List<int>> edge in edges) {
				// Only edges shared by exactly two faces can be flipped.
				if (edge.Value.Count != 2) {
					continue;
				}
				int first = edge.Value[0];
				int second = edge.Value[1];
				double worst = Math.Min(Quality(faces[first]), Quality(faces[second]));
				if (worst >= 0.01) {
					continue;
				}
				int edgeStart = edge.Key.Item1;
				int edgeEnd = edge.Key.Item2;
				int firstApex = faces[first].First(v => v != edgeStart && v != edgeEnd);
				int secondApex = faces[second].First(v => v != edgeStart && v != edgeEnd);
				// Skips when the apexes coincide or the new diagonal already exists as an edge.
				if (firstApex == secondApex || edges.ContainsKey((Math.Min(firstApex, secondApex), Math.Max(firstApex, secondApex)))) {
					continue;
				}
				int[] left = new int[3]
				{
				firstApex,
				secondApex,
				edgeStart
				};
				int[] right = new int[3]
				{
				secondApex,
				firstApex,
				edgeEnd
				};
				double leftArea = Geometry.SignedArea(Corners(left));
				double rightArea = Geometry.SignedArea(Corners(right));
				// Both new triangles must have the same non-zero orientation, otherwise the flip
				// is rejected.
				if (leftArea * rightArea <= 0.0) {
					continue;
				}
				double total = Geometry.Area(Corners(faces[first])) + Geometry.Area(Corners(faces[second]));
				// The new pair must match the old total area within 1e-8 of max(1, total) and its
				// minimum quality must exceed 1.05 times the old worst. Example: worst 0.005 needs
				// a new minimum above 0.00525.
				if (Math.Abs(Math.Abs(leftArea) + Math.Abs(rightArea) - total) > Math.Max(1, total) * 1E-08 || Math.Min(Quality(left), Quality(right)) <= worst * 1.05 + 1E-12) {
					continue;
				}
				// The two areas share a sign here, so reversing both leaves both with positive
				// signed area.
				if (leftArea < 0.0) {
					Array.Reverse(left);
					Array.Reverse(right);
				}
				faces[first] = left;
				faces[second] = right;
				flipped = true;
				break;
			}
			if (!flipped) {
				break;
			}
		}
		return faces.Select(Corners).ToList();
	}
	/// <summary>
	/// Unites the ends of each face edge for which shouldMerge returns true, renames faces to roots
	/// and drops faces that lose a distinct vertex. Ids must be non-negative; the array is sized by
	/// the largest id plus one, or zero with no faces.
	/// </summary>
	internal static List<(int, int, int)> MergeVertices(IReadOnlyList<(int, int, int)> faces, Func<int, int, bool> shouldMerge) {
		int count = faces.SelectMany(f => new int[3] { f.Item1, f.Item2, f.Item3 }).DefaultIfEmpty(-1).Max() + 1;
		int[] parent = Enumerable.Range(0, count).ToArray();
		int Find(int vertex) {
			for (; parent[vertex] != vertex; vertex = parent[vertex]) {
				parent[vertex] = parent[parent[vertex]];
			}
			return vertex;
		}
		foreach (var face in faces) {
			foreach (var edge in new (int, int)[3]
			{
			(face.Item1, face.Item2),
			(face.Item2, face.Item3),
			(face.Item3, face.Item1)
			}) {
				if (shouldMerge(edge.Item1, edge.Item2)) {
					int first = Find(edge.Item1);
					int second = Find(edge.Item2);
					if (first != second) {
						// Taking the smaller root keeps each group's root at its lowest id.
						parent[Math.Max(first, second)] = Math.Min(first, second);
					}
				}
			}
		}
		return faces.Select(f => (Find(f.Item1), Find(f.Item2), Find(f.Item3))).Where(f => f.Item1 != f.Item2 && f.Item2 != f.Item3 && f.Item3 != f.Item1).ToList();
	}
	/// <summary>
	/// Groups triangles into patches connected through shared edges, so triangles touching only at
	/// a point land in separate patches. Output triangles are the split pieces at BuildMesh
	/// positions, not the input triangles.
	/// </summary>
	internal static List<List<Point2[]>> SplitIntoPatches(IReadOnlyList<Point2[]> triangles) {
		(List<Point2> Item1, List<(int, int, int)> Item2) mesh = BuildMesh(SplitAtVertices(triangles));
		Dictionary<(int, int), List<int>> edges = new Dictionary<(int, int), List<int>>();
		for (int i = 0; i < mesh.Item2.Count; i++) {
			(int, int, int) face = mesh.Item2[i];
			(int, int)[] sides = new (int, int)[3]
			{
				(face.Item1, face.Item2),
				(face.Item2, face.Item3),
				(face.Item3, face.Item1)
			};
			foreach (var side in sides) {
				(int, int) key = (Math.Min(side.Item1, side.Item2), Math.Max(side.Item1, side.Item2));
				if (!edges.TryGetValue(key, out var list)) {
					edges.Add(key, list = new List<int>());
				}
				list.Add(i);
			}
		}
		List<int>[] neighbours = Enumerable.Range(0, mesh.Item2.Count).Select(_ => new List<int>()).ToArray();
		foreach (List<int> value in edges.Values) {
			// Edges used once are borders; BuildMesh has already rejected edges used three or more
			// times.
			if (value.Count == 2) {
				neighbours[value[0]].Add(value[1]);
				neighbours[value[1]].Add(value[0]);
			}
		}
		HashSet<int> visited = new HashSet<int>();
		List<List<Point2[]>> patches = new List<List<Point2[]>>();
		// Faces are marked visited when enqueued, so none is added twice.
		for (int j = 0; j < mesh.Item2.Count; j++) {
			if (!visited.Add(j)) {
				continue;
			}
			List<Point2[]> patch = new List<Point2[]>();
			Queue<int> queue = new Queue<int>();
			queue.Enqueue(j);
			while (queue.Count > 0) {
				int current = queue.Dequeue();
				(int, int, int) face = mesh.Item2[current];
				patch.Add(new Point2[3]
				{
					mesh.Item1[face.Item1],
					mesh.Item1[face.Item2],
					mesh.Item1[face.Item3]
				});
				foreach (int neighbour in neighbours[current]) {
					if (visited.Add(neighbour)) {
						queue.Enqueue(neighbour);
					}
				}
			}
			patches.Add(patch);
		}
		return patches;
	}
	/// <summary>
	/// Traces boundary loops: after splitting and orienting every piece to non-negative signed
	/// area, an edge used once is boundary and keeps its direction, so each loop is walked start to
	/// end. Near-collinear points are removed and loops of area 0.01 or less dropped. Throws when a
	/// vertex starts several boundary edges or a walk dead-ends, revisits an edge or runs too long.
	/// </summary>
	internal static List<List<Point2>> ExtractOutlines(IReadOnlyList<Point2[]> triangles) {
		List<Point2[]> split = SplitAtVertices(triangles);
		List<Point2> points = new List<Point2>();
		Dictionary<(long, long), int> ids = new Dictionary<(long, long), int>();
		int Index(Point2 point) {
			(long, long) key = ((long)Math.Round(point.X * 100000), (long)Math.Round(point.Y * 100000));
			if (ids.TryGetValue(key, out var id)) {
				return id;
			}
			id = points.Count;
			points.Add(point);
			ids.Add(key, id);
			return id;
		}
		Dictionary<(int, int), (int, int, int)> edges = new Dictionary<(int, int), (int, int, int)>();
		foreach (Point2[] triangle in split) {
			Point2[] oriented = ((Geometry.SignedArea(triangle) < 0.0) ? triangle.AsEnumerable().Reverse().ToArray() : triangle);
			for (int i = 0; i < 3; i++) {
				int from = Index(oriented[i]);
				int to = Index(oriented[(i + 1) % 3]);
				if (from == to) {
					continue;
				}
				(int, int) key = (Math.Min(from, to), Math.Max(from, to));
				// The first use's direction is kept; the third item counts uses.
				if (edges.TryGetValue(key, out var value)) {
					edges[key] = (value.Item1, value.Item2, value.Item3 + 1);
				} else {
					edges.Add(key, (from, to, 1));
				}
			}
		}
		List<(int, int, int)> boundary = edges.Values.Where(e => e.Item3 == 1).ToList();
		Dictionary<int, List<(int, int, int)>> byStart = boundary.GroupBy(e => e.Item1).ToDictionary(g => g.Key, g => g.ToList());
		// Each boundary vertex must start exactly one boundary edge, or the next step of the walk
		// is ambiguous.
		if (byStart.Values.Any(g => g.Count != 1)) {
			throw new InvalidOperationException(Resources.Messages.Ls());
		}
		HashSet<(int, int)> visited = new HashSet<(int, int)>();
		List<List<Point2>> outlines = new List<List<Point2>>();
		foreach (var edge in boundary) {
			if (visited.Contains((edge.Item1, edge.Item2))) {
				continue;
			}
			List<Point2> outline = new List<Point2>();
			int start = edge.Item1;
			int current = start;
			do {
				if (!byStart.TryGetValue(current, out var next) || !visited.Add((next[0].Item1, next[0].Item2))) {
					throw new InvalidOperationException(Resources.Messages.LT());
				}
				outline.Add(points[current]);
				current = next[0].Item2;
				if (outline.Count > boundary.Count) {
					throw new InvalidOperationException(Resources.Messages.Lt());
				}
			} while (current != start);
			// Removes one near-collinear vertex per scan while more than three points remain,
			// comparing the cross product of the adjacent edges with 1e-5 times max(1,
			// previous-to-following distance). Example: (0,0),(1,0.000001),(2,0) gives 2e-6
			// against 2e-5, so the middle point goes.
			bool removed = true;
			while (removed && outline.Count > 3) {
				removed = false;
				for (int j = 0; j < outline.Count; j++) {
					Point2 previous = outline[(j + outline.Count - 1) % outline.Count];
					Point2 point = outline[j];
					Point2 following = outline[(j + 1) % outline.Count];
					if (Math.Abs((point.X - previous.X) * (following.Y - point.Y) - (point.Y - previous.Y) * (following.X - point.X)) < 1E-05 * Math.Max(1, Geometry.Distance(previous, following))) {
						outline.RemoveAt(j);
						removed = true;
						break;
					}
				}
			}
			if (Geometry.Area(outline) > 0.01) {
				outlines.Add(outline);
			}
		}
		return outlines;
	}
	/// <summary>
	/// Even-odd ray test towards +X. The half-open Y comparison counts a vertex on the ray once and
	/// skips horizontal edges, so the division never sees a zero denominator. An empty polygon
	/// gives false.
	/// </summary>
	internal static bool ContainsPoint(Point2 point, IReadOnlyList<Point2> polygon) {
		bool inside = false;
		int i = 0;
		int j = polygon.Count - 1;
		while (i < polygon.Count) {
			Point2 current = polygon[i];
			Point2 previous = polygon[j];
			if (current.Y > point.Y != previous.Y > point.Y && point.X < (previous.X - current.X) * (point.Y - current.Y) / (previous.Y - current.Y) + current.X) {
				inside = !inside;
			}
			j = i++;
		}
		return inside;
	}
	/// <summary>
	/// Makes faces sharing an edge traverse it in opposite directions. Each flood fill keeps its
	/// first face as given and decides for every neighbour whether to swap its last two indices.
	/// Throws when a face repeats an index, an edge is not shared by exactly two faces, or the
	/// required flips contradict each other.
	/// </summary>
	internal static List<(int, int, int)> OrientFaces(IReadOnlyList<(int, int, int)> faces) {
		Dictionary<(int, int), List<(int, bool)>> edges = new Dictionary<(int, int), List<(int, bool)>>();
		for (int i = 0; i < faces.Count; i++) {
			var face = faces[i];
			(int, int)[] sides = new (int, int)[3]
			{
				(face.Item1, face.Item2),
				(face.Item2, face.Item3),
				(face.Item3, face.Item1)
			};
			foreach (var side in sides) {
				(int, int) key = (Math.Min(side.Item1, side.Item2), Math.Max(side.Item1, side.Item2));
				if (key.Item1 == key.Item2) {
					throw new InvalidOperationException(Resources.Messages.LU());
				}
				if (!edges.TryGetValue(key, out var list)) {
					edges.Add(key, list = new List<(int, bool)>());
				}
				list.Add((i, side.Item1 < side.Item2));
			}
		}
		List<(int, bool)>[] neighbours = Enumerable.Range(0, faces.Count).Select(_ => new List<(int, bool)>()).ToArray();
		foreach (List<(int, bool)> value in edges.Values) {
			if (value.Count != 2) {
				throw new InvalidOperationException(Resources.Messages.Lu());
			}
			// Same stored direction means the pair disagrees, so the neighbour's flip state must
			// differ from this face's.
			bool sameDirection = value[0].Item2 == value[1].Item2;
			neighbours[value[0].Item1].Add((value[1].Item1, sameDirection));
			neighbours[value[1].Item1].Add((value[0].Item1, sameDirection));
		}
		bool[] visited = new bool[faces.Count];
		bool[] reversed = new bool[faces.Count];
		for (int j = 0; j < faces.Count; j++) {
			if (visited[j]) {
				continue;
			}
			visited[j] = true;
			Queue<int> queue = new Queue<int>();
			queue.Enqueue(j);
			while (queue.Count > 0) {
				int current = queue.Dequeue();
				foreach (var neighbour in neighbours[current]) {
					int other = neighbour.Item1;
					// Example: current unflipped and the shared edge used in the same direction
					// gives flip true, so the neighbour is reversed.
					bool flip = reversed[current] ^ neighbour.Item2;
					if (visited[other]) {
						if (reversed[other] != flip) {
							throw new InvalidOperationException(Resources.Messages.LV());
						}
					} else {
						visited[other] = true;
						reversed[other] = flip;
						queue.Enqueue(other);
					}
				}
			}
		}
		return faces.Select((f, i) => reversed[i] ? (f.Item1, f.Item3, f.Item2) : f).ToList();
	}
	/// <summary>
	/// Splits faces into edge-connected components, listing face indices in flood-fill order. Each
	/// edge must be shared by exactly two faces traversing it in opposite directions, as
	/// OrientFaces produces; a repeated index or any other edge use throws.
	/// </summary>
	internal static List<List<int>> FaceComponents(IReadOnlyList<(int, int, int)> faces) {
		Dictionary<(int, int), List<(int, bool)>> edges = new Dictionary<(int, int), List<(int, bool)>>();
		for (int i = 0; i < faces.Count; i++) {
			var face = faces[i];
			if (face.Item1 == face.Item2 || face.Item2 == face.Item3 || face.Item3 == face.Item1) {
				throw new InvalidOperationException(Resources.Messages.Lv());
			}
			(int, int)[] sides = new (int, int)[3]
			{
				(face.Item1, face.Item2),
				(face.Item2, face.Item3),
				(face.Item3, face.Item1)
			};
			foreach (var side in sides) {
				(int, int) key = (Math.Min(side.Item1, side.Item2), Math.Max(side.Item1, side.Item2));
				if (!edges.TryGetValue(key, out var list)) {
					edges.Add(key, list = new List<(int, bool)>());
				}
				list.Add((i, side.Item1 < side.Item2));
			}
		}
		List<int>[] neighbours = Enumerable.Range(0, faces.Count).Select(_ => new List<int>()).ToArray();
		foreach (List<(int, bool)> value in edges.Values) {
			if (value.Count != 2 || value[0].Item2 == value[1].Item2) {
				throw new InvalidOperationException(Resources.Messages.LW());
			}
			neighbours[value[0].Item1].Add(value[1].Item1);
			neighbours[value[1].Item1].Add(value[0].Item1);
		}
		HashSet<int> visited = new HashSet<int>();
		List<List<int>> components = new List<List<int>>();
		for (int j = 0; j < faces.Count; j++) {
			if (!visited.Add(j)) {
				continue;
			}
			List<int> component = new List<int>();
			Queue<int> queue = new Queue<int>();
			queue.Enqueue(j);
			while (queue.Count > 0) {
				int current = queue.Dequeue();
				component.Add(current);
				foreach (int neighbour in neighbours[current]) {
					if (visited.Add(neighbour)) {
						queue.Enqueue(neighbour);
					}
				}
			}
			components.Add(component);
		}
		return components;
	}
	/// <summary>
	/// Re-triangulates so that welded vertices lying on a triangle edge become output vertices:
	/// each edge is cut at such points, sorted along it, and each piece is fanned to the triangle's
	/// centroid. Since every edge is tested against every vertex, more than 2,000,000
	/// triangle-vertex pairs throws. Pieces of area 1e-8 or less are dropped.
	/// </summary>
	internal static List<Point2[]> SplitAtVertices(IReadOnlyList<Point2[]> triangles) {
		List<Point2> vertices = triangles.SelectMany(t => t).GroupBy(p => ((long)Math.Round(p.X * 100000), (long)Math.Round(p.Y * 100000))).Select(g => g.First()).ToList();
		if ((long)triangles.Count * (long)vertices.Count > 2000000) {
			throw new InvalidOperationException(Resources.Messages.Lw());
		}
		List<Point2[]> result = new List<Point2[]>();
		foreach (Point2[] triangle in triangles) {
			Point2 centre = new Point2(triangle.Average(p => p.X), triangle.Average(p => p.Y));
			for (int i = 0; i < 3; i++) {
				Point2 start = triangle[i];
				Point2 end = triangle[(i + 1) % 3];
				double dx = end.X - start.X;
				double dy = end.Y - start.Y;
				double length2 = dx * dx + dy * dy;
				if (length2 < 1E-12) {
					continue;
				}
				// Keeps points whose projection parameter lies in [0,1] with 1e-9 slack and whose
				// distance from the edge line is below 1e-6 times the edge length.
				List<(Point2, double)> onEdge = vertices
					.Select(p => (p, ((p.X - start.X) * dx + (p.Y - start.Y) * dy) / length2))
					.Where(v => v.Item2 >= -1E-09 && v.Item2 <= 1.000000001 && Math.Abs(dx * (v.Item1.Y - start.Y) - dy * (v.Item1.X - start.X)) < Math.Sqrt(length2) * 1E-06)
					.OrderBy(v => v.Item2)
					.ToList();
				// Example: an edge from (0,0) to (2,0) with listed points (0,0),(1,0),(2,0) yields
				// two pieces, each joined to the centre.
				for (int j = 0; j < onEdge.Count - 1; j++) {
					Point2[] fan = new Point2[3]
					{
					centre,
					onEdge[j].Item1,
					onEdge[j + 1].Item1
					};
					if (Geometry.Area(fan) > 1E-08) {
						result.Add(fan);
					}
				}
			}
		}
		return result;
	}
}
