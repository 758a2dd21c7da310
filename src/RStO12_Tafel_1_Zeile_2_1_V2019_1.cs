/*
 * Makes sure a compiled proxy assembly sits next to this assembly, then binds to it through
 * reflection and forwards calls to it. The static constructor compiles the proxy from a template
 * in the application's folder when the DLL is missing or older than that template, and otherwise
 * uses the DLL that is already there. It then caches four method handles and one proxy instance in
 * static fields. Every wrapper object therefore shares a single proxy and its state. Because the
 * binding runs in the type initializer, a failure shows up on first use of the class as a
 * TypeInitializationException that wraps the ApplicationException.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.Windows.Forms;

namespace Subassembly
{
    internal class RStO12_Tafel_1_Zeile_2_1_V2019_1 
    {
        /// <summary>
        /// Created once in InitializeMethods and used as the target of every forwarded call,
        /// whichever wrapper instance makes it.
        /// </summary>
        private static object _subassemblyProxy = null;
        private static MethodInfo _DrawMethod = null;
        private static MethodInfo _GetLogicalNamesMethod = null;
        private static MethodInfo _GetInputParametersMethod = null;
        private static MethodInfo _GetOutputParametersMethod = null;

        static RStO12_Tafel_1_Zeile_2_1_V2019_1()
        {
            var assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var proxyDll = Path.Combine(assemblyFolder, "51898cad0fa34fac8fc70ac5be993f7c_Proxy.dll");
            var codeTemplateLocation = Path.GetDirectoryName(Application.ExecutablePath);
            var sourceTemplate = Path.Combine(codeTemplateLocation, "ProxyDllTemplate.tpl");
            bool needToRecompile = false;
            // Example: if the DLL was written earlier than the template, the template is newer, so
            // the proxy is rebuilt. If the template is absent, the existing DLL is bound as it
            // stands.
            if (!File.Exists(proxyDll))
                needToRecompile = true;
            else if (File.Exists(sourceTemplate))
            {
                var modificationDateOfProxyDll = File.GetLastWriteTime(proxyDll);
                var modificationDateOfSourceTemplate = File.GetLastWriteTime(sourceTemplate);
                if (modificationDateOfProxyDll < modificationDateOfSourceTemplate)
                    needToRecompile = true;
            }
            // Else we have a compiled proxy but no source to verify against or update from. Assume compiled version is fine and bind it.

            if (needToRecompile)
            {
                var proxyCode = File.ReadAllText(sourceTemplate);
                // The class name filled in here must match the type name that InitializeMethods
                // later looks up in the compiled assembly.
                proxyCode = proxyCode.Replace("%SubassemblyClassName_Proxy%", "RStO12_Tafel_1_Zeile_2_1_V2019_1");
                proxyCode = proxyCode.Replace("%XamlFileName_Proxy%", "51898cad0fa34fac8fc70ac5be993f7c");
                proxyCode = proxyCode.Replace("%Version_Proxy%", "13.0.613.0");
                var references = new[] { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };
                // Need to recompile and replace the dll
                if (File.Exists(proxyDll))
                    File.Delete(proxyDll);
                // The old DLL is deleted first, so a compile error leaves no DLL behind and the
                // next load tries to compile again.
                CompileCodes(proxyCode, links: references, outputDLLPath: proxyDll);
            }

            InitializeMethods(proxyDll);
        }

        private static void InitializeMethods(string dllFile)
        {
            try
            {
                Assembly assembly = Assembly.LoadFrom(dllFile);
                // Passing true makes GetType throw if the type is absent. The catch below passes
                // the cause on, so the load fails with it rather than with later null references.
                var proxyClass = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.RStO12_Tafel_1_Zeile_2_1_V2019_1", true);
                
                // GetMethod returns null when no public method has this name. That only surfaces
                // later, as a NullReferenceException in the matching wrapper method.
                _DrawMethod = proxyClass.GetMethod("Draw");
                _GetLogicalNamesMethod = proxyClass.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = proxyClass.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = proxyClass.GetMethod("GetOutputParameters");

                // Needs a public parameterless constructor on the proxy type.
                _subassemblyProxy = Activator.CreateInstance(proxyClass);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failed to bind the proxy from " + dllFile + "!", ex);
            }
        }

        private static void CompileCodes(string sourceCodes, string[] links, string outputDLLPath)
        {
            // The third argument turns on debug information, and the DLL is written to
            // outputDLLPath.
            CompilerParameters compilerParams = new CompilerParameters(links, outputDLLPath, true);
            compilerParams.GenerateExecutable = false;
            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(compilerParams, sourceCodes);
                if (results.Errors.HasErrors)
                {
                    // The collection's own ToString gives only its type name, so list each error.
                    throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
                }
            }
        }

        public void Draw()
        {
            // No arguments are passed, so the proxy's Draw must take none, and any return value is
            // discarded.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }
        
        
        public void GetLogicalNames()
        {
            // Same forwarding as Draw. Any result comes back through Invoke and is dropped here.
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters()
        {
            // Exceptions thrown inside the proxy arrive wrapped in a TargetInvocationException.
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters()
        {
            // Runs on the same shared proxy instance as the other wrappers.
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
        
    }
}
