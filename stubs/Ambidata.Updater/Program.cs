// Stand-in for the real Ambidata.Updater, which is another program: it only writes
// Ambidata.Updater.txt in its working folder to show that DorlaTra started it, and ends.
using System;
using System.IO;

namespace Ambidata.Updater
{
    static class Program
    {
        static void Main()
        {
            File.WriteAllText("Ambidata.Updater.txt", "Ambidata.Updater (substituto) executado " + DateTime.Now.ToString("s") + Environment.NewLine);
        }
    }
}
