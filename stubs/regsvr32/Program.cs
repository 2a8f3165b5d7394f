// Stand-in for Windows' regsvr32: regsvr32 [/u] [/s] path, kept as a list of registered paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace regsvr32
{
    class Program
    {
        static int Main(string[] args)
        {
            string path = Path.GetFullPath(args.Last());
            if (!File.Exists(path))
                return 3;
            string list = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registered.txt");
            List<string> registered = File.Exists(list) ? File.ReadAllLines(list).ToList() : new List<string>();
            registered.Remove(path);
            if (!args.Contains("/u"))
                registered.Add(path);
            File.WriteAllLines(list, registered);
            return 0;
        }
    }
}
