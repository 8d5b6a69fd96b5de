using System;
using RunCard.Example;
using UnityEngine;

// The host example: lays out a BepInEx folder (under the folder given, else ./game), loads the
// plug-in, plays a short run, shows the run report, then presses F2 (the card opens), F2 again (it
// is saved) and Escape (the preview closes), and prints the saved file's path.
string folder = args.Length > 0 ? args[0] : "game";
StandInGame.LayOut(folder);
StandInGame.LoadPlugin();
var game = new StandInGame();
game.PlayRun();
StandInGame.ShowReport(game.EndRun());
StandInGame.Frames(2);

Host.Press(KeyCode.F2);
StandInGame.Frames(3);
Console.WriteLine(StandInGame.Find("RunCardPreview") != null ? "The card is open in the preview." : "No preview opened.");
Host.Press(KeyCode.F2);
StandInGame.Frames(1);
string status = StandInGame.Status();
Host.Press(KeyCode.Escape);
StandInGame.Frames(1);
Console.WriteLine(StandInGame.Find("RunCardPreview") == null ? "The preview is closed." : "The preview is still open.");

int at = status != null ? status.IndexOf(": ", StringComparison.Ordinal) : -1;
if (at < 0)
{
    Console.WriteLine("Nothing was saved: " + status);
    return 1;
}
Console.WriteLine("Saved card: " + status.Substring(at + 2));
return 0;
