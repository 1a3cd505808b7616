/*
 * Runs the example host as a separate mono process and decodes what it prints. RunExample copies
 * the host and library into a new temp folder, optionally runs the sign script there with bash,
 * runs the host with the given type, and deletes the folder. Request takes the last printed line,
 * decodes it from base64 ASCII text, and rebuilds a ProductInfo with Serialization.XMLDeserialize.
 * The facts check which component type IDs appear for type 0, type 1 and no type, and what is
 * printed for an unsigned or expired copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Selretec.Validator;
using Selretec.Validator.Helper;
using Xunit;

namespace Selretec.Validator.Tests
{
    /// <summary>
    /// Runs the example host as its own process, as a user's program runs. Kept in one class so
    /// that the runs don't overlap: the call with no type copies to one fixed name in the temp folder.
    /// </summary>
    public class RequestTests
    {
        private static readonly string binDir = AppDomain.CurrentDomain.BaseDirectory;

        private static string Start(string fileName, string arguments, string workingDirectory)
        {
            var info = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(info))
            {
                // Stdout is read to the end before waiting, so the test does not wait on a child
                // that is blocked on a full redirected pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, fileName + " " + arguments + " failed:\n" + output);
                return output;
            }
        }

        /// <summary>Copies the example host to a fresh folder, signs it unless signArgs is null, and runs it.</summary>
        private static string RunExample(string signArgs, string type)
        {
            // A random folder name per run keeps each run's copied and signed files apart from
            // other runs.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                foreach (string file in new[] { "ValidatorExample.exe", "Selretec.Validator.dll" })
                    File.Copy(Path.Combine(binDir, file), Path.Combine(dir, file));
                // An empty signArgs still runs the script, only with no extra flag; null skips
                // signing, which the unsigned case relies on.
                if (signArgs != null)
                    Start("bash", Path.GetFullPath(Path.Combine(binDir, "../../../../../example/sign")) + " " + signArgs
                        + " ValidatorExample.exe Selretec.Validator.dll", dir);
                // With an empty type the command line ends in a space, so the host gets no
                // arguments and calls isAuthorized() with no type.
                return Start("mono", "ValidatorExample.exe " + type, dir);
            }
            finally
            {
                // This runs even when Start's exit-code assertion throws, so a failed run leaves
                // no folder behind.
                Directory.Delete(dir, true);
            }
        }

        /// <summary>The last line printed is the request: base64 of the ProductInfo XML.</summary>
        private static ProductInfo Request(string output)
        {
            // Trim drops the trailing newline, so Last returns the base64 line rather than an
            // empty string.
            string line = output.Trim().Split('\n').Last();
            return Serialization.XMLDeserialize(Encoding.ASCII.GetString(Convert.FromBase64String(line)));
        }

        [Fact]
        public void OfflineRequestHoldsTheProgramAndItsSignedReferences()
        {
            ProductInfo request = Request(RunExample("", "0"));

            Assert.Equal("ValidatorExample", request.ProjectName);
            ComponentInfo program = request.Components.Single(c => c.ComponentTypeID == 1);
            // The type 1 ProductKey decodes to a PKCS#12 blob, and its first certificate's subject
            // is the one checked.
            var pfx = new Mono.Security.X509.PKCS12(Convert.FromBase64String(program.ProductKey));
            Assert.Equal("CN=Example Publisher", pfx.Certificates[0].SubjectName);
            Assert.Equal("Selretec.Validator", request.Components.Single(c => c.ComponentTypeID == 2).ProductName);
        }

        [Fact]
        public void OnlineRequestHoldsTheProgramAlone()
        {
            ProductInfo request = Request(RunExample("", "1"));

            Assert.Equal(1, Assert.Single(request.Components).ComponentTypeID);
        }

        [Fact]
        public void RequestWithNoTypeIsOffline()
        {
            ProductInfo request = Request(RunExample("", ""));

            // Order matters here: the program's type 1 must come before the library's type 2.
            Assert.Equal(new[] { 1, 2 }, request.Components.Select(c => c.ComponentTypeID));
        }

        [Fact]
        public void UnsignedOrExpiredProgramGetsNoRequest()
        {
            // Main prints the validator's log when the request is empty, and Contains searches the
            // whole output rather than the last line.
            Assert.Contains("Error occured in Validator DLL getCertificateKey()", RunExample(null, ""));
            Assert.Contains("License is expired.", RunExample("--expired", "0"));
        }
    }
}
