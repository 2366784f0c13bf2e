/*
 * Holds five prefab pools, one per outline piece shape, and picks a uniformly random prefab from a
 * pool on request.
 */
using System.Collections.Generic;
using UnityEngine;

public class OutlineMeshSet : OctDatGlobal {
	public List<OutlineMeshBehavior> boxPrefabs = new List<OutlineMeshBehavior>();
	public List<OutlineMeshBehavior> outerCornerPrefabs = new List<OutlineMeshBehavior>();
	public List<OutlineMeshBehavior> innerCornerPrefabs = new List<OutlineMeshBehavior>();
	public List<OutlineMeshBehavior> edgePrefabs = new List<OutlineMeshBehavior>();
	public List<OutlineMeshBehavior>cupPrefabs = new List<OutlineMeshBehavior>();

	public OutlineMeshSet(OctDatGlobalInitializer initializer) : base(initializer) {}

	public OutlineMeshBehavior ChooseBox() {
		// Random.Range with int bounds excludes the upper bound, so a count of 3 yields index 0, 1
		// or 2. An empty pool returns null, and each Choose method below works the same way.
		return boxPrefabs.Count > 0 ? boxPrefabs[Random.Range(0, boxPrefabs.Count)] : null;
	}
	public OutlineMeshBehavior ChooseOuterCorner() {
		return outerCornerPrefabs.Count > 0 ? outerCornerPrefabs[Random.Range(0, outerCornerPrefabs.Count)] : null;
	}
	public OutlineMeshBehavior ChooseInnerCorner() {
		return innerCornerPrefabs.Count > 0 ? innerCornerPrefabs[Random.Range(0, innerCornerPrefabs.Count)] : null;
	}
	public OutlineMeshBehavior ChooseEdge() {
		return edgePrefabs.Count > 0 ? edgePrefabs[Random.Range(0, edgePrefabs.Count)] : null;
	}
	public OutlineMeshBehavior ChooseCup() {
		return cupPrefabs.Count > 0 ? cupPrefabs[Random.Range(0, cupPrefabs.Count)] : null;
	}
}
