/*
 * Keeps lowercase names for a bone with a weight per name, each starting at 0; GetWeight
 * lowercases its lookup and returns 0 for unknown names.
 */
using System;
using System.Collections.Generic;

[global::System.Reflection.DefaultMember("Item")]
internal sealed class NameWeightMap
{
	public telriNor.CharacterAnimation.Bone3D Bone;
	public Dictionary<string, float> weights = new Dictionary<string, float>();
	public List<string> names = new List<string>();

	public void Add(string name)
	{
		names.Add(name.ToLower());
		// A name already present in any casing makes Dictionary.Add throw.
		weights.Add(name.ToLower(), 0.0f);
	}

	public float GetWeight(string name)
	{
		if (weights.ContainsKey(name.ToLower()))
		{
			return weights[name.ToLower()];
		}

		return 0;
	}
}
