using System;
using System.Reflection;

namespace Subassembly
{
    /// <summary>
    /// Stands in for the road-design CAD program: it creates the subassembly by its class name
    /// and calls it as the host does, and no more.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var type = Assembly.Load("RStO12_Tafel_1_Zeile_2_1_V2019_1").GetType("Subassembly.RStO12_Tafel_1_Zeile_2_1_V2019_1", true);
            var subassembly = Activator.CreateInstance(type);
            foreach (var name in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
                type.GetMethod(name).Invoke(subassembly, null);
        }
    }
}
