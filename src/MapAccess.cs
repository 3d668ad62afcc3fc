/*
 * Reads private map textures, exploration bits and pins from a Minimap through field accessors
 * that Init resolves once by name; the getters depend on Init having succeeded first.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ChooseYourBed
{
public static class MapAccess
{
	/// <summary>
	/// Set on the first call, so a failed lookup is never retried and its warning is logged only
	/// once.
	/// </summary>
	private static bool _tried;
	private static bool _ok;
	private static AccessTools.FieldRef<Minimap, Texture2D> _height;
	private static AccessTools.FieldRef<Minimap, Texture2D> _forest;
	private static AccessTools.FieldRef<Minimap, BitArray> _explored;
	private static AccessTools.FieldRef<Minimap, BitArray> _others;
	private static AccessTools.FieldRef<Minimap, List<Minimap.PinData>> _pins;

	public static bool Init()
	{
		if (_tried) return _ok;
		_tried = true;
		try
		{
			_height   = AccessTools.FieldRefAccess<Minimap, Texture2D>("m_heightTexture");
			_forest   = AccessTools.FieldRefAccess<Minimap, Texture2D>("m_forestMaskTexture");
			_explored = AccessTools.FieldRefAccess<Minimap, BitArray>("m_explored");
			_others   = AccessTools.FieldRefAccess<Minimap, BitArray>("m_exploredOthers");
			_pins     = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
			// Reached only if all five lookups succeed; a failure on any leaves _ok false even
			// when earlier accessors were already assigned.
			_ok = true;
		}
		catch (System.Exception e)
		{
			ChooseYourBedPlugin.Log.LogWarning("Map features disabled (game map internals changed): " + e.Message);
		}
		return _ok;
	}

	/// <summary>
	/// Callers must check that Init returned true; otherwise the delegate may be null and invoking
	/// it throws.
	/// </summary>
	public static Texture2D     Height(Minimap m)      { return _height(m); }
	public static Texture2D     Forest(Minimap m)      { return _forest(m); }
	public static BitArray      Explored(Minimap m)    { return _explored(m); }
	public static BitArray      ExploredOthers(Minimap m) { return _others(m); }
	public static List<Minimap.PinData> Pins(Minimap m){ return _pins(m); }
}
}
