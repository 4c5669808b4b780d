// The example: a world of the stand-in game with the plug-in loaded, played by the commands on
// standard input, one a line (see the README).
World world = new World();
for (string line; (line = System.Console.ReadLine()) != null;)
    world.Run(line);
