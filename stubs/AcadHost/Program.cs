// Stand-in for the AutoCAD program: the console entry point.
// Usage: AcadHost.exe [--drawing plan.json] [--save out.json] plugin.dll [plugin2.dll ...]
// Then type command names, prompt answers and host commands (SELECT, SAVE, QUIT) on standard input.
using System;
using System.Collections.Generic;

namespace AcadHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string drawing = null, save = null;
            var plugins = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--drawing" && i + 1 < args.Length) drawing = args[++i];
                else if (args[i] == "--save" && i + 1 < args.Length) save = args[++i];
                else plugins.Add(args[i]);
            }
            var host = new Host(Console.In, Console.Out) { SavePath = save };
            host.Open(drawing);
            foreach (var p in plugins) host.NetLoad(p);
            host.RunInputLoop();
            host.Shutdown();
            return 0;
        }
    }
}
