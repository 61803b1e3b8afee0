// Setup tool (stand-in host mending, not project code): Debian's xsp4.exe 4.2 references the
// Mono.Security.Protocol.Tls types that Mono 6 removed, so it dies at start with a TypeLoadException.
// This points those type references at the small Mono.Security.TlsStubs assembly (stubs/XspPatch/TlsStubs)
// and drops xsp4's strong name, writing the patched copy to the output folder. The patched exe is never committed.
// Usage: XspPatch <xsp4.exe> <output folder>
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace XspPatch
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine("XspPatch <xsp4.exe> <output folder>"); return 1; }
            var module = ModuleDefinition.ReadModule(args[0]);
            var stubs = new AssemblyNameReference("Mono.Security.TlsStubs", new Version(1, 0, 0, 0));
            module.AssemblyReferences.Add(stubs);
            int n = 0;
            foreach (var tr in module.GetTypeReferences().Where(t => t.Namespace == "Mono.Security.Protocol.Tls"))
            {
                tr.Scope = stubs;
                n++;
                Console.WriteLine("redirected " + tr.FullName);
            }
            module.Assembly.Name.PublicKey = new byte[0];
            module.Assembly.Name.HasPublicKey = false;
            module.Attributes &= ~ModuleAttributes.StrongNameSigned;
            Directory.CreateDirectory(args[1]);
            module.Write(Path.Combine(args[1], Path.GetFileName(args[0])));
            Console.WriteLine(n + " type references redirected");
            return n > 0 ? 0 : 2;
        }
    }
}
