using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace NanIndustryVR {
/// <summary>
/// One statistic of a level, cycles or blocks: the player's value against the best values of
/// all players (score_stats, "cycles;blocks", each ascending and comma-separated), as a small
/// histogram whose bar holding the player's value is marked.
/// </summary>
public class PanelStats : MonoBehaviour {
	const int MAX_BARS = 6, BAR_LENGTH = 12;
	
	public Text text;
	
	/// <summary>
	/// index: 0 for cycles, 1 for blocks.
	/// </summary>
	public void UpdateStats(Level.LevelFile level, int index, int value) {
		string name = index == 0 ? "Cycles" : "Blocks";
		var parts = (level.score_stats ?? "").Split(';');
		var values = new List<int>();
		if(index < parts.Length)
			foreach(var s in parts[index].Split(','))
				if(int.TryParse(s, out var v)) values.Add(v);
		
		var sb = new StringBuilder();
		sb.AppendFormat("<b>{0}</b>   you: {1}", name, value);
		if(values.Count == 0) {
			sb.Append("\nno scores yet");
			text.text = sb.ToString();
			return;
		}
		sb.AppendFormat(", best: {0}", values.Min());
		
		// Bars of equal width from the lowest to the highest value, the player's included. For
		// example 10 to 21 gives six bars of two values each.
		int lo = Math.Min(values.Min(), value), hi = Math.Max(values.Max(), value);
		int width = (hi - lo + MAX_BARS) / MAX_BARS;
		int nbars = (hi - lo) / width + 1;
		var counts = new int[nbars];
		foreach(int v in values) counts[(v - lo) / width]++;
		int max_count = counts.Max();
		for(int i=0; i<nbars; i++) {
			int first = lo + i * width, last = first + width - 1;
			sb.Append('\n');
			sb.Append(width == 1 ? first.ToString() : first + "-" + last);
			sb.Append(' ');
			// A bar with any player shows at least one mark.
			int length = (counts[i] * BAR_LENGTH + max_count - 1) / max_count;
			sb.Append('█', length);
			if(value >= first && value <= last) sb.Append(" ◄");
		}
		sb.AppendFormat("\n{0} of {1} players did as well or better", values.Count(v => v <= value), values.Count);
		text.text = sb.ToString();
	}
}
}
