using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

namespace ORDAPIInterrogator.Tests
{
    // Starts the ORD API stand-in on its sample data, at a free port on 127.0.0.1, and stops it after the tests.
    public class StubServer : IDisposable
    {
        public readonly string SyncURL;
        private readonly Process stub;

        public StubServer()
        {
            // Binding to port 0 makes the OS pick a free port. The probe is then stopped so the
            // stub can bind that port itself.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            stub = Start("ORDAPIStub.dll", AppContext.BaseDirectory, "http://127.0.0.1:" + port + "/", "Organisations.xml");
            // The stub prints one line once its listener has started. Reading that line holds the
            // constructor until the stub accepts requests.
            stub.StandardOutput.ReadLine();
            SyncURL = "http://127.0.0.1:" + port + "/ORD/2-0-0/sync";
        }

        public static Process Start(string dll, string folder, params string[] args)
        {
            // The working folder is where the started program reads and writes its files. Standard
            // output is redirected so callers can read what the program prints.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            // The dll path comes from the test output folder, not the working folder, so it
            // resolves whatever folder is given.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            return Process.Start(info);
        }

        public void Dispose()
        {
            // The stub's request loop never ends on its own, so the process has to be killed.
            stub.Kill();
            stub.Dispose();
        }
    }

    // Each test runs the program as a process in a working folder of its own.
    public class ProgramTests : IClassFixture<StubServer>, IDisposable
    {
        private readonly StubServer stub;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder. `Dispose`
        /// deletes the folder recursively.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public ProgramTests(StubServer stub)
        {
            this.stub = stub;
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private (int exitCode, string output) run(bool withHeaderFile, params string[] args)
        {
            if (withHeaderFile)
                File.Copy(Path.Combine(AppContext.BaseDirectory, "HeaderCodeSystems.txt"), Path.Combine(folder, "HeaderCodeSystems.txt"));
            using Process program = StubServer.Start("ORDAPIInterrogator.dll", folder, args);
            // Output is read to the end before `WaitForExit`, so a full output pipe cannot block
            // the child process.
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            return (program.ExitCode, output);
        }

        [Fact]
        public void SyncWritesTheRecordsChangedOnOrAfterTheDate()
        {
            var (exitCode, output) = run(true, stub.SyncURL, "2018-10-17");

            Assert.Equal(0, exitCode);
            Assert.Contains("100 percent of records written", output);
            XDocument file = XDocument.Load(Directory.GetFiles(folder, "APISyncFile_*.xml").Single());
            Assert.Equal(XName.Get("OrgRefData", "http://refdata.hscic.gov.uk/org/v2-0-0"), file.Root.Name);
            Assert.Equal("3", (string)file.Root.Element("Manifest").Element("RecordCount").Attribute("value"));
            Assert.Equal(new[] { "X1A02", "X1A03", "X1A04" },
                file.Root.Element("Organisations").Elements("Organisation").Select(o => (string)o.Element("OrgId").Attribute("extension")));
        }

        [Fact]
        public void WrongNumberOfArgumentsPrintsUsageAndFails()
        {
            var (exitCode, output) = run(false, stub.SyncURL);

            Assert.NotEqual(0, exitCode);
            Assert.Contains("Please provide the following arguments", output);
        }

        [Theory]
        [InlineData("2018/10/17", true, "Please check the date provided")]
        [InlineData("2999-01-01", true, "didn't return any results")]
        [InlineData("2018-10-17", false, "Process rolled back")]
        public void ErrorsAreLoggedAndLeaveNoFile(string lastChangeDate, bool withHeaderFile, string message)
        {
            var (exitCode, _) = run(withHeaderFile, stub.SyncURL, lastChangeDate);

            Assert.Equal(1, exitCode);
            Assert.Empty(Directory.GetFiles(folder, "APISyncFile_*.xml"));
            Assert.Contains(message, File.ReadAllText(Path.Combine(folder, "APILogFile.log")));
        }
    }
}
