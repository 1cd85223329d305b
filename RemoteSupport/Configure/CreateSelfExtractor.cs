/*
 * Builds a self-extracting Windows program from chosen files. AddFile gzip-compresses each file
 * into the temporary folder and records the .gz path. Compile then compiles the SelfExtractor.cs
 * source with every recorded .gz file embedded as a resource. Dispose deletes the .gz files, so it
 * must come after Compile, which reads them from disk.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Microsoft.CSharp;
using RemoteSupport.Configure.Properties;

namespace RemoteSupport.Configure
{
    /// <summary>
    /// This class creates a self-extracting executable
    /// </summary>
    internal class CreateSelfExtractor : IDisposable
    {
        private readonly string _tempPath;
        /// <summary>
        /// Paths of the compressed copies, in the order they were added; Compile embeds them and
        /// Dispose deletes them and empties the list.
        /// </summary>
        private readonly List<string> _filenames = new List<string>();

        public CreateSelfExtractor()
        {
            _tempPath = Path.GetTempPath();
        }

        /// <summary>
        /// Adds a file to the self-extracting executable
        /// </summary>
        /// <param name="filename">Name of file to add</param>
        public void AddFile(string filename)
        {
            // Create compressed file
            string tempFilename = Path.Combine(_tempPath, Path.GetFileName(filename) + ".gz");
            // Example: C:\Tools\setup.exe is written as setup.exe.gz in the temporary folder, and
            // the extractor later strips the .gz to get back setup.exe.
            using (Stream uncompressedStream = File.OpenRead(filename))
            {
                // Load binary content
                byte[] content = new byte[uncompressedStream.Length];
                // The whole file is read into memory in one call, and a byte count that differs
                // from the file length is treated as a read failure.
                if (uncompressedStream.Length != uncompressedStream.Read(content, 0, content.Length))
                    throw new IOException("Unable to read " + filename);

                // Save gz file
                using (Stream compressedStream = File.Create(tempFilename))
                {
                    // Disposing the gzip stream writes the final compressed block and also closes
                    // the underlying file stream.
                    using (Stream gzipStream = new GZipStream(compressedStream, CompressionMode.Compress))
                    {
                        gzipStream.Write(content, 0, content.Length);
                    }
                }
            }
            _filenames.Add(tempFilename);
        }

        /// <summary>
        /// Creates a self-extracting executable
        /// </summary>
        /// <param name="sfxFilename">Filename of self-extracting executable to create</param>
        public void Compile(string sfxFilename)
        {
            CodeDomProvider provider = new CSharpCodeProvider();

            // Setup build parameters
            var parameters = new CompilerParameters
                                 {
                                     GenerateExecutable = true,
                                     OutputAssembly = sfxFilename,
                                     CompilerOptions = "/target:winexe"
                                 };
            // Further switches are appended after /target:winexe, which builds a program that runs
            // without a console window.
            parameters.CompilerOptions += " /define:BUILDSFX";
            // The icon path here and the SelfExtractor.cs path below are relative, so both are
            // resolved against the current working directory.
            parameters.CompilerOptions += " /win32icon:Resources/icon.ico";

            // Add application files
            parameters.ReferencedAssemblies.Add("System.dll");
            parameters.ReferencedAssemblies.Add("System.Windows.Forms.dll");
            // Each .gz path becomes one embedded resource, which the extractor lists and
            // decompresses when it runs.
            parameters.EmbeddedResources.AddRange(_filenames.ToArray());

            // Compile
            CompilerResults results;
            using (provider)
                results = provider.CompileAssemblyFromFile(
                    parameters, new[] {"SelfExtractor.cs"});
            // Errors also holds warnings, which alone do not stop the build; a real error shows
            // the dialog, and the method then returns normally, so the dialog is the only report.
            if (results.Errors.HasErrors)
            {
                var error = "Errors building " + results.PathToAssembly;
                foreach (CompilerError compilerError in results.Errors)
                {
                    error = error + Environment.NewLine + compilerError.ToString();
                }
                System.Windows.Forms.MessageBox.Show(error, Resources.ConfigureCaption,
                                                     System.Windows.Forms.MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Object has been disposed, remove temporary compressed files
        /// </summary>
        public void Dispose()
        {
            foreach (var filename in _filenames)
            {
                File.Delete(filename);
            }
            _filenames.Clear();
        }
    }
}
