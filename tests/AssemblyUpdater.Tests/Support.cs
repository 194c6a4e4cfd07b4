/*
 * Gives the tests paths to the built stub projects and the helpers they all use: running
 * Program.Main in-process with captured console output, compiling assemblies from C# source, and
 * running executables under mono. Root is found by walking up from the test binaries to the folder
 * holding AssemblyUpdater.sln, and stub paths are fixed Debug/net48 outputs below it. Parallel
 * test runs are turned off for the assembly, which Run relies on, because it replaces the
 * process-wide Console.Out and sets an environment variable.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AssemblyUpdater.Application;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AssemblyUpdater.Tests
{
    // Runs the program as its users do, builds small assemblies from C# source, and runs results under mono.
    static class Support
    {
        /// <summary>
        /// Computed once, on first use of Support.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        public static string Built(string project, string file) => Path.Combine(Root, "stubs", project, "bin", "Debug", "net48", file);

        public static string NewEngine => Built("UnityEngine/New", "UnityEngine.dll");

        public static string Game => Built("UnityEngine/Game", "Game.exe");

        public static string TempFolder()
        {
            // Each call gets a new GUID-named folder, so tests never write into each other's
            // files.
            var path = Path.Combine(Path.GetTempPath(), "AssemblyUpdaterTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        // Program.Main with the log at Debug level; returns its exit code and what it printed.
        public static (int Code, string Output) Run(params string[] args)
        {
            // Set before every call so the program prints at Debug level, which the log checks in
            // the tests depend on.
            Environment.SetEnvironmentVariable("ASSEMBLYUPDATER_LOG_LEVEL", "Debug");
            var previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return (Program.Main(args), output.ToString());
            }
            finally
            {
                // Restored in finally so that an exception from Main does not leave later output
                // going into this writer.
                Console.SetOut(previous);
            }
        }

        public static (int Code, string Output) Update(string assembly, string output, string provider, string searchPath, params string[] extra)
        {
            // API version 2.0 is the value the compatibility-attribute test expects; extra
            // arguments are appended after these.
            var args = new[] { "update", "--assembly", assembly, "--output", output, "--api-version", "2.0", "--config-providers", provider, "--search-paths", searchPath };
            return Run(args.Concat(extra).ToArray());
        }

        // Compiles C# source with Mono's compiler into the given path.
        public static string Compile(string path, string source, params string[] references)
        {
            // The result is an executable only when the path ends in .exe; references are paths of
            // assemblies compiled earlier.
            var parameters = new CompilerParameters(references) { OutputAssembly = path, GenerateExecutable = path.EndsWith(".exe") };
            var results = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(parameters, source);
            // On failure, the assertion message lists every compiler error, one per line.
            Assert.False(results.Errors.HasErrors, string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
            return path;
        }

        // Runs an exe under mono in its own folder; returns what it printed.
        public static string Mono(string exe, params string[] args)
        {
            // Each argument is wrapped in double quotes so paths with spaces stay whole, and the
            // exe's folder becomes the working directory.
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => $"\"{a}\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(exe) };
            using (var process = Process.Start(info))
            {
                // Standard output is read to its end before standard error, so the result holds
                // all of stdout followed by all of stderr, not interleaved.
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        static string FindRoot(string folder)
        {
            // Climbs one folder at a time; if no ancestor holds the solution, GetDirectoryName
            // returns null at the root and Path.Combine throws.
            while (!File.Exists(Path.Combine(folder, "AssemblyUpdater.sln")))
                folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }
}
