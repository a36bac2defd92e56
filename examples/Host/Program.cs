// The start of the mod: does the loader's and the game's part and no more. It loads the mod's
// assembly and finds the mod by its MelonInfo, loads a level with the player's rig, and then takes
// typed commands (see README.md), one a line, until "quit" or the end of input.
using StandIn;

Loader.Load("DoppelV2");
Game.Load();
Game.Frames(2);
string line;
while ((line = Console.ReadLine()) != null)
{
    try
    {
        string answer = Commands.Run(line);
        if (answer.Length > 0) Console.Write(answer);
    }
    catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
    {
        Console.WriteLine("? " + e.Message);
    }
    if (line.Trim() == "quit") break;
}
