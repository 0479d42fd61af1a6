using System;
using System.IO;

/// <summary>
/// Stand-in for the game client: appends one line saying that it started, with its arguments,
/// to FenraRioGame.log in its working directory, and exits.
/// </summary>
internal static class FenraRioGame
{
    private static void Main(string[] args)
    {
        File.AppendAllText("FenraRioGame.log", "FenraRioGame started; args: " + string.Join(" ", args) + Environment.NewLine);
    }
}
