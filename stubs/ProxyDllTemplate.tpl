// Stand-in for the host program's ProxyDllTemplate.tpl, which can't be had here: each method
// only says on the console that the subassembly's call reached it.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        private static void Say(string method)
        {
            Console.WriteLine(method + " %SubassemblyClassName_Proxy% %XamlFileName_Proxy%.xaml %Version_Proxy%");
        }

        public void Draw() { Say("Draw"); }
        public void GetLogicalNames() { Say("GetLogicalNames"); }
        public void GetInputParameters() { Say("GetInputParameters"); }
        public void GetOutputParameters() { Say("GetOutputParameters"); }
    }
}
