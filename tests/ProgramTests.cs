/*
 * Runs the built program end to end under Mono, inside `script` so that it has a terminal, types
 * keys into it through standard input and returns what it printed. WMI_REPOSITORY points each run
 * at a temporary copy of sample-repository.xml. xUnit makes a new ProgramTests for each test, so
 * the constructor makes a fresh copy and the /smsmsgs marker, and Dispose removes both. The tests
 * then read the copy back by XPath, or compare its text with the sample.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;
using Xunit;

// The runs share /smsmsgs, the folder that marks this machine as a site server.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SecRMMToSCCMStatusMessages.Tests
{
    // Runs the built program under Mono in a terminal, as its users do, against a fresh copy of the
    // sample repository of the site server stand-in.
    public class ProgramTests : IDisposable
    {
        const string SiteServerMarker = "/smsmsgs";
        /// <summary>
        /// Matches an instance at any depth whose ClientConfigName is Status Modules; the three
        /// paths below start from it.
        /// </summary>
        const string StatusModulesInstance = "//instance[string[@name='ClientConfigName']='Status Modules']";
        /// <summary>
        /// Selects by ValueName alone, so a Status Modules value under any KeyPath would match too.
        /// </summary>
        const string StatusModulesList = StatusModulesInstance + "/instances[@name='RegMultiStringLists']/instance[string[@name='ValueName']='Status Modules']/strings/value";
        /// <summary>
        /// Both predicates must hold on the same embedded instance: KeyPath Status Module: secRMM
        /// and ValueName Components.
        /// </summary>
        const string SecRMMComponents = StatusModulesInstance + "/instances[@name='RegMultiStringLists']/instance[string[@name='KeyPath']='Status Module: secRMM'][string[@name='ValueName']='Components']/strings/value";
        const string SecRMMPropertyList = StatusModulesInstance + "/instances[@name='PropertyLists']/instance[string[@name='PropertyListName']='Status Module: secRMM']/strings/value";

        readonly string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A GUID file name gives each test its own repository; Dispose deletes it.
        /// </summary>
        readonly string repository = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        readonly string sample;
        /// <summary>
        /// Field initializers run before the constructor body, so this sees the folder before
        /// CreateDirectory. Dispose then removes only a marker this test made.
        /// </summary>
        readonly bool markerWasMissing = !Directory.Exists(SiteServerMarker);

        public ProgramTests()
        {
            // Kept as text so that AssertUnchanged can compare the file exactly.
            sample = File.ReadAllText(Path.Combine(baseDirectory, "sample-repository.xml"));
            File.WriteAllText(repository, sample);
            Directory.CreateDirectory(SiteServerMarker);
        }

        public void Dispose()
        {
            File.Delete(repository);
            if (markerWasMissing)
            {
                Directory.Delete(SiteServerMarker);
            }
        }

        // Types the keys into the program's terminal and returns what it printed; the program
        // must end by itself, with exit code 0, within the timeout.
        string Run(string keys, string argument = "", string repositoryPath = null)
        {
            // Single quotes keep a base directory that has spaces in it whole when `script` hands
            // the command to a shell.
            string command = "mono '" + Path.Combine(baseDirectory, "SecRMMToSCCMStatusMessages.exe") + "' " + argument;
            // timeout stops a program that is still waiting for keys after 60 seconds, and its
            // nonzero exit fails the assertion below. script -e passes on the program's exit code,
            // -q silences script's own messages, and the typescript goes to /dev/null.
            ProcessStartInfo start = new ProcessStartInfo("timeout", "60 script -qec \"" + command + "\" /dev/null")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // A test can pass its own path, such as a file that does not exist.
            start.EnvironmentVariables["WMI_REPOSITORY"] = repositoryPath ?? repository;
            using (Process process = Process.Start(start))
            {
                // Reading starts before any keys are written, so a full output pipe cannot stall
                // the program while the test waits for it.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                process.StandardInput.Write(keys);
                process.StandardInput.Flush();
                process.WaitForExit();
                // The message carries the printed output, so a failure shows what the program
                // said.
                Assert.True(process.ExitCode == 0, "exit code " + process.ExitCode + ":\n" + output.Result);
                return output.Result;
            }
        }

        string[] Values(string xpath)
        {
            // Reloads the file on each call, so it sees what the last run wrote.
            return XDocument.Load(repository).XPathSelectElements(xpath).Select(value => value.Value).ToArray();
        }

        void AssertInstalled()
        {
            // Assert.Equal compares arrays in order, so the order of the values in the file is
            // checked too.
            Assert.Equal(new[] { "(REG_SZ)Message File=secRMMSCCMMsgs.dll", "(REG_SZ)Attribute IDs=400-403" }, Values(SecRMMPropertyList));
            Assert.Equal(new[] { "AuditModule", "ReportModule", "secRMM" }, Values(StatusModulesList));
            Assert.Equal(new[] { "secRMM" }, Values(SecRMMComponents));
        }

        void AssertUnchanged()
        {
            // Any rewrite of the file that changes its text fails here, even one that leaves the
            // same data.
            Assert.Equal(sample, File.ReadAllText(repository));
        }

        [Fact]
        public void Install_OnThisSiteServer_RegistersTheModule()
        {
            // Site code ABC, then . as the server name.
            Assert.Contains("Adding secRMM", Run("ABC\n.\n"));
            AssertInstalled();
        }

        [Fact]
        public void Uninstall_AfterInstall_RemovesTheModuleAndKeepsTheOthers()
        {
            // A missing KeyPath, as on the top-level list here, counts as an empty one.
            File.WriteAllText(repository, sample.Replace("<string name=\"KeyPath\"></string>", ""));
            // Installs first, so that the uninstall run has something to remove.
            Run("ABC\n.\n");

            Assert.Contains("Removing secRMM", Run("ABC\n.\n", "uninstall"));
            Assert.DoesNotContain("secRMM", File.ReadAllText(repository));
            Assert.Equal(new[] { "AuditModule", "ReportModule" }, Values(StatusModulesList));
            // The sample's two other property lists must survive.
            Assert.Equal(2, Values(StatusModulesInstance + "/instances[@name='PropertyLists']/instance").Length);
            Assert.Equal(new[] { "AuditModule", "ReportModule" }, Values(StatusModulesInstance + "//instance[string[@name='ValueName']='Components']/strings/value"));
        }

        [Fact]
        public void InstallAndUninstall_OnRemoteSiteServer_ConnectWithTheTypedCredentials()
        {
            // The password is typed without echo; a backspace takes back the last key.
            string output = Run("ABC\nsiteserver2\nadmin\nsecX\bret\r");

            Assert.Contains("Please enter the password:", output);
            Assert.Contains("******Got", output);
            AssertInstalled();

            // Types secret directly, so both runs use the same credentials.
            Assert.Contains("Removing secRMM", Run("ABC\nsiteserver2\nadmin\nsecret\r", "uninstall"));
            Assert.DoesNotContain("secRMM", File.ReadAllText(repository));
        }

        [Fact]
        public void NotASiteServer_ChangesNothing()
        {
            // Hiding the marker makes the program see a machine that is not a site server; finally
            // puts it back for Dispose and the later tests.
            Directory.Move(SiteServerMarker, SiteServerMarker + ".hidden");
            try
            {
                Assert.Contains("This computer is not an SCCM site server", Run(""));
            }
            finally
            {
                Directory.Move(SiteServerMarker + ".hidden", SiteServerMarker);
            }
            AssertUnchanged();
        }

        [Fact]
        public void InvalidInput_IsRefusedAndChangesNothing()
        {
            Assert.Contains("SCCM site code must be 3 characters", Run("ABCD\n.\n"));
            Assert.Contains("SCCM site code must contain only letters and digits", Run("A-C\n.\n"));
            // An empty line in place of the user name.
            Assert.Contains("You must specify a user name", Run("ABC\nsiteserver2\n\nsecret\r"));
            // An empty password, ended by the carriage return.
            Assert.Contains("You must specify a password", Run("ABC\nsiteserver2\nadmin\n\r"));
            AssertUnchanged();
        }

        [Fact]
        public void FailedConnection_EndsWithoutAnException()
        {
            // Repository.Load throws a ManagementException for a file that does not exist, and
            // Connect turns it into an SmsException.
            string missing = repository + ".missing";

            Assert.Contains("Failed to Connect. Error:", Run("ABC\n.\n", "", missing));
            Assert.Contains("Failed to Connect. Error:", Run("ABC\n.\n", "uninstall", missing));
            AssertUnchanged();
        }

        [Fact]
        public void InstallTwice_SaysAlreadyExistsAndWritesNothing()
        {
            Run("ABC\n.\n");
            string installed = File.ReadAllText(repository);

            string output = Run("ABC\n.\n");

            Assert.Contains("Status Module: secRMM already exists.", output);
            // Once the property list's message is removed, a second and separate already-exists
            // message must remain.
            Assert.Contains("secRMM already exists.", output.Replace("Status Module: secRMM already exists.", ""));
            // The second run must leave the file as the first run wrote it.
            Assert.Equal(installed, File.ReadAllText(repository));
        }

        [Fact]
        public void Uninstall_WithNothingInstalled_SaysDoesNotExist()
        {
            string output = Run("ABC\n.\n", "uninstall");

            Assert.Contains("Status Module: secRMM does not exist.", output);
            Assert.Contains("secRMM does not exist.", output.Replace("Status Module: secRMM does not exist.", ""));
            AssertUnchanged();
        }
    }
}
