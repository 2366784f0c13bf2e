/*
 * Hands out one OctTypeInfo per type, building it on first request; building an info also requests
 * its base type, so base infos are cached first.
 */
using System;

public class OctTypeManager : Manager<OctTypeManager> {
	[OctSaveIgnoreField]
	System.Collections.Generic.Dictionary<System.Type, OctTypeInfo> infos = new System.Collections.Generic.Dictionary<System.Type, OctTypeInfo>();

	public OctTypeInfo GetInfo(System.Type type) {
		OctTypeInfo toReturn;
		if (infos.TryGetValue(type, out toReturn)) {
			return toReturn;
		}

		toReturn = new OctTypeInfo(type);
		infos[type] = toReturn;

		return toReturn;
	}
}
