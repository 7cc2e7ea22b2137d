/*
 * Stand-in for the game client (otc\ObdeviaOnline.exe): run.sh builds it into the served game
 * files. When started it appends a line with its working folder to client.log in STUB_LOG_DIR,
 * so the launcher's Play button can be seen to work.
 */
using System;
using System.IO;

internal static class ObdeviaOnline
{
    private static void Main()
    {
        string dir = Environment.GetEnvironmentVariable("STUB_LOG_DIR") ?? Path.GetTempPath();
        File.AppendAllText(Path.Combine(dir, "client.log"),
            DateTime.Now.ToString("s") + " client started in " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
