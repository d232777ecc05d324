using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

// The host's part for the blackjack game: reads a button name (or wait N, or quit) a line, clicks it and prints the table.
Table table = new Table();
Console.WriteLine(table.Describe());
string line;
while ((line = Console.ReadLine()) != null) {
	string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
	if (words.Length == 0)
		continue;
	float seconds;
	if (words[0] == "quit")
		break;
	if (words[0] == "wait" && words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
		table.Wait(seconds);
	else if (!Table.Buttons.Contains(words[0]) || !table.Click(words[0])) {
		Console.WriteLine("No button '{0}' here. Buttons: {1}; or: wait N, quit", line.Trim(), string.Join(" ", Host.ButtonsDrawn));
		continue;
	}
	Console.WriteLine(table.Describe());
}
