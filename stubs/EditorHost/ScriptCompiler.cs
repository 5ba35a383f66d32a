// Part of the editor host that stands in for Unity: compiles the project's scripts (Assets/**/*.cs)
// together with Roslyn against the Unity stand-in, as Unity does when scripts change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace EditorHost
{
    internal static class ScriptCompiler
    {
        private static readonly Lazy<MetadataReference[]> References = new Lazy<MetadataReference[]>(() =>
        {
            var runtime = Path.GetDirectoryName(typeof(object).Assembly.Location);
            return ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                .Where(p => Path.GetDirectoryName(p) == runtime)
                .Append(typeof(UnityEngine.Object).Assembly.Location)
                .Select(p => (MetadataReference)MetadataReference.CreateFromFile(p))
                .ToArray();
        });

        private static int _compiles;

        /// <summary>
        /// Returns the loaded assembly, or null with the errors as Unity logs them:
        /// "Assets/X.cs(line,col): error CSnnnn: message".
        /// </summary>
        internal static Assembly Compile(IEnumerable<string> files, out List<string> errors)
        {
            var trees = files.Select(f => CSharpSyntaxTree.ParseText(File.ReadAllText(f), path: f));
            var name = $"Assembly-CSharp-{++_compiles}";
            var compilation = CSharpCompilation.Create(name, trees, References.Value,
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            using var image = new MemoryStream();
            var result = compilation.Emit(image);
            errors = result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Select(d => d.ToString()).ToList();
            if (!result.Success)
                return null;
            image.Position = 0;
            return new AssemblyLoadContext(name, true).LoadFromStream(image);
        }
    }
}
