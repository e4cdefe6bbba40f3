// Stand-in for the game, ZH2026.exe (an Unreal Engine 5 program that is not rebuilt here).
// It records the arguments it was started with in ZH2026.exe.args.txt beside itself, one start a line.
using System;
using System.IO;

static class Game
{
    static void Main(string[] args) =>
        File.AppendAllText(typeof(Game).Assembly.Location + ".args.txt", DateTime.Now.ToString("s") + " " + string.Join(" ", args) + Environment.NewLine);
}
