/*
 * fills two keepsake labels from saga state: a memory line for each of the four shrine slots
 * taken, and one letter per relic held, each with a placeholder when empty.
 */
using Godot;
using System.Collections.Generic;

namespace Zenrolix;

public partial class SurvivalScene : Node3D
{
	// the keepsake page: the memories the shrines gave back
	void ShowMemories(Label memories)
	{
		var lines = new List<string>();
		// only slots 0 to 3 are checked, so memory texts past index 3 never show.
		for (int i = 0; i < 4; i++)
		{
			if (_saga.Taken(i))
				lines.Add("· " + Zenrolix.Rules.Saga.MemoryText[i]);
		}
		memories.Text = lines.Count == 0
			? "memories: none yet. the shrines on the shores hold them"
			: "memories:\n" + string.Join("\n", lines);
	}

	// the keepsake page: the letters the relics keep
	void ShowLetters(Label letters)
	{
		// capped so relics beyond the table can't overrun it: 5 relics with 3 letters shows 3.
		int count = Mathf.Min(_saga.Relics, Zenrolix.Rules.Saga.Letters.Length);
		if (count == 0)
		{
			letters.Text = "letters: none yet. each island's relic keeps one";
			return;
		}
		var lines = new List<string>();
		for (int i = 0; i < count; i++)
			lines.Add($"from {Zenrolix.Rules.Saga.Letters[i].Item1}:\n\"{Zenrolix.Rules.Saga.Letters[i].Item2}\"");
		// the header reads like "letters (2 of 3)".
		letters.Text = $"letters ({count} of {Zenrolix.Rules.Saga.Letters.Length}):\n" + string.Join("\n\n", lines);
	}
}
