// Stand-in for the browser page and the Silverlight plug-in that load the game: starts it, runs about 30
// frames a second, hands the arrow keys and Space on, prints the visible HUD a few times a second, and
// ends on Escape.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Input;
using Silverlight;

var keys = new Dictionary<ConsoleKey, Key>
{
    [ConsoleKey.LeftArrow] = Key.Left,
    [ConsoleKey.RightArrow] = Key.Right,
    [ConsoleKey.UpArrow] = Key.Up,
    [ConsoleKey.DownArrow] = Key.Down,
    [ConsoleKey.Spacebar] = Key.Space
};
Plugin.Start(new SMSpaceGame.App());
Stopwatch clock = Stopwatch.StartNew();
for (int frame = 0; ; ++frame)
{
    while (Console.KeyAvailable)
    {
        ConsoleKey pressed = Console.ReadKey(true).Key;
        if (pressed == ConsoleKey.Escape)
        {
            Plugin.Exit();
            return;
        }
        if (keys.TryGetValue(pressed, out Key key)) Plugin.Press(key);
    }
    Plugin.Frame(clock.Elapsed);
    if (frame % 10 == 0) Console.WriteLine(Plugin.Render());
    Thread.Sleep(33);
}
