using UnityEngine;

namespace HexDvergrAllies.Example
{
    /// <summary>
    /// Starts the game with the plug-in, then hands each line typed on standard input to the game's console
    /// and prints what the console prints, until the input ends.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            StandInWorld.LoadPlugin();
            StandInWorld.StartWorld();
            GameLoop.RunFrames(50);

            global::Console console = global::Console.instance;
            int printed = console.m_chatBuffer.Count;
            string line;
            while ((line = System.Console.In.ReadLine()) != null)
            {
                console.TryRunCommand(line);
                GameLoop.RunFrames(5);
                for (; printed < console.m_chatBuffer.Count; printed++)
                {
                    System.Console.WriteLine(console.m_chatBuffer[printed]);
                }
            }
        }
    }
}
