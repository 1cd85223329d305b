/*
 * Source that CreateSelfExtractor compiles into the self-extracting program. When the form loads,
 * it hides itself and decompresses every embedded resource into the temporary folder. It then
 * starts the first extracted file, waits for it to exit, and deletes all extracted files, retrying
 * while they are locked. Any failure is shown in a message box, and the form closes in every case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;

namespace SelfExtractor
{
    /// <summary>
    /// This form is the self-extracting executable, used by CreateSelfExtractor.cs as a template
    /// for generating the configuration EXE
    /// </summary>
    public class Form1 : Form
    {
        #region Fields

        private System.ComponentModel.IContainer components;

        #endregion

        #region Constructors

        public Form1()
        {
            InitializeComponent();
        }

        #endregion

#if BUILDSFX
        [STAThread]
        private static void Main()
        {
            Application.Run(new Form1());
        }
#endif

        #region "Event handlers"

        /// <summary>
        /// Form initialization code, extracts embedded files and runs the first extracted file
        /// </summary>
        /// <param name="sender">The source of the Load event</param>
        /// <param name="e">The event arguments</param>
        private void Form1Load(object sender, EventArgs e)
        {
            // One-shot form, make it invisible so it doesn't flicker
            Visible = false;
            // Together with hiding the form, this keeps the program out of sight while it works.
            ShowInTaskbar = false;

            // Paths written so far, in extraction order; index 0 is the file that is run.
            var tempFilenames = new List<string>();
            var assembly = Assembly.GetExecutingAssembly();
            string[] resources = assembly.GetManifestResourceNames();
            try
            {
                // Each resource is one gzip file added by CreateSelfExtractor.AddFile.
                foreach (string resource in resources)
                {
                    // Load the compressed resource file
                    Stream compressedStream = assembly.GetManifestResourceStream(resource);
                    if (null == compressedStream)
                        throw new Exception("Resource with name '" + resource + "' could not be found.");
                    // Example: the resource setup.exe.gz is written to the temporary folder as
                    // setup.exe, because the name is taken without its last extension.
                    using (Stream uncompressedStream = new GZipStream(compressedStream, CompressionMode.Decompress))
                    {
                        // Write to temporary file
                        var tempFilename = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(resource));
                        tempFilenames.Add(tempFilename);
                        using (Stream tempStream = File.Create(tempFilename))
                        {
                            // Copies one byte at a time until ReadByte returns -1 at the end of
                            // the decompressed data.
                            var theByte = uncompressedStream.ReadByte();
                            while (-1 != theByte)
                            {
                                tempStream.WriteByte((byte) theByte);
                                theByte = uncompressedStream.ReadByte();
                            }
                        }
                    }
                }

                // Run the first extracted file
                if (resources.Length > 0)
                {
                    // Blocking here keeps every extracted file in place until the started program
                    // exits; tempFilenames[0] comes from the first name GetManifestResourceNames
                    // returned.
                    var setup = Process.Start(tempFilenames[0]);
                    setup.WaitForExit();
                }

                // Delete temporary files
                int retry = 10;
                // Makes up to 10 attempts 500 ms apart, about 5 seconds, for files still in use.
                // File.Delete ignores files that an earlier attempt already removed. If every
                // attempt fails, the loop simply ends.
                do
                {
                    try
                    {
                        foreach (var filename in tempFilenames)
                        {
                            File.Delete(filename);
                        }
                        retry = 0;  // Successful
                    }
                    catch (IOException)
                    {
                        retry--;
                        Thread.Sleep(500);
                    }
                } while (retry > 0);
            }
            catch (Exception exception)
            {
                // A failure in extraction, start-up or deletion ends up here, with this program's
                // assembly name as the caption.
                MessageBox.Show(this, exception.Message, assembly.GetName().Name, MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }

            // Runs after success or failure alike, so the program ends once Load finishes.
            Close();
        }

        #endregion

        #region Designer

        /// <summary>
        /// Clean up any resources being used
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "Form1";
            Load += Form1Load;
        }

        #endregion
    }
}
