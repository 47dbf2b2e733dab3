/*
 * Tests each job of the two client wrappers, the current DotNetCoFluentUnit and the Fluent110 one,
 * against a server process started from the test run's output folder. A Server creates a temporary
 * folder holding the rod.cas case, starts the server there and waits for it to write its key file;
 * Connect and Connect110 each open a wrapper from that file, so both wrappers in a test drive one
 * shared server state. xUnit builds a new JobTests per test, so each test gets a fresh server and
 * a fresh rod.cas, and Dispose kills the process afterwards. The expected numbers come from the
 * case's three-cell rod held at 300 and 400 at its ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using AAS_CORBA;
using Xunit;
using Fluent110 = MELMEDEX.AAS110.FLUENT;

namespace Tests
{
    /// <summary>
    /// The stand-in Fluent server, started as a user starts it, in a folder of its own holding rod.cas.
    /// </summary>
    public sealed class Server : IDisposable
    {
        /// <summary>
        /// A fresh GUID name gives each server its own folder, so servers started side by side
        /// never share case, data or key files.
        /// </summary>
        public readonly string m_stringFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        public readonly string m_stringKeyFile;
        public readonly Process m_process;

        public Server()
        {
            Directory.CreateDirectory(m_stringFolder);
            File.WriteAllText(InFolder("rod.cas"), "cells 3\nleft-temperature 300\nright-temperature 400\n");
            m_stringKeyFile = InFolder("aaS_FluentId.txt");
            string stringExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FluentServer.exe");
            // The working folder is the temporary folder, so the relative file names the tests
            // pass, such as "rod.cas" or "results/a.txt", resolve inside it; the quotes keep a
            // path with spaces as one argument.
            m_process = Process.Start(new ProcessStartInfo("mono", "\"" + stringExe + "\"") { WorkingDirectory = m_stringFolder, UseShellExecute = false });
            // Polls for the key file for at most 300 × 100 ms, about 30 seconds; if it never
            // appears the constructor still returns, and the first Connect then fails.
            for (int i = 0; i < 300 && !File.Exists(m_stringKeyFile); i++)
            {
                Thread.Sleep(100);
            }
        }

        public string InFolder(string p_stringName)
        {
            return Path.Combine(m_stringFolder, p_stringName);
        }

        public DotNetCoFluentUnit Connect()
        {
            DotNetCoFluentUnit unit = new DotNetCoFluentUnit();
            // Each call opens a new wrapper connection to the same process, so values set through
            // one wrapper are seen through every other.
            unit.ConnectToServerFromIorFile(m_stringKeyFile);
            return unit;
        }

        public Fluent110.DotNetCoFluentUnit Connect110()
        {
            Fluent110.DotNetCoFluentUnit unit = new Fluent110.DotNetCoFluentUnit();
            unit.ConnectToServerFromIorFile(m_stringKeyFile);
            return unit;
        }

        public void Dispose()
        {
            // Kill is skipped when the process already exited, as it has after
            // TerminateEndsTheServer's terminate calls.
            if (!m_process.HasExited)
            {
                m_process.Kill();
            }
        }
    }

    /// <summary>
    /// Logging object that keeps what Fluent sends it.
    /// </summary>
    public class Logger : MarshalByRefObject, ICoLogger
    {
        /// <summary>
        /// Only the message text is kept; the verbosity is dropped, so tests check verbosity by
        /// counting messages.
        /// </summary>
        public readonly List<string> m_listMessages = new List<string>();

        /// <summary>
        /// Logger derives from MarshalByRefObject, so the server receives a remote reference and
        /// its calls come back into this list rather than into a copy.
        /// </summary>
        public void logMessage(string p_szMessage, int p_iVerbosity)
        {
            m_listMessages.Add(p_szMessage);
        }
    }

    /// <summary>
    /// One test a job of the library, each against a server of its own.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Built in the field initializer, so every test starts its own server before its body
        /// runs.
        /// </summary>
        private readonly Server m_server = new Server();

        public void Dispose()
        {
            m_server.Dispose();
        }

        [Fact]
        public void MissingKeyFileAndNoConnectionGiveTheirCodes()
        {
            // Code 2 is what both wrappers give for a key file that does not exist; code 3 is what
            // they give for asking for a scheme controller before any connection. The two wrappers
            // throw different exception types carrying the same codes.
            Assert.Equal(2, Assert.Throws<DotNetCoFluentUnitError>(() => new DotNetCoFluentUnit().ConnectToServerFromIorFile("missing.txt")).m_iCode);
            Assert.Equal(2, Assert.Throws<Fluent110.ICoFluentUnitError>(() => new Fluent110.DotNetCoFluentUnit().ConnectToServerFromIorFile("missing.txt")).m_iCode);
            Assert.Equal(3, Assert.Throws<DotNetCoFluentUnitError>(() => new DotNetCoFluentUnit().getDotNetCoFluentSchemeControllerInstance()).m_iCode);
            Assert.Equal(3, Assert.Throws<Fluent110.ICoFluentUnitError>(() => new Fluent110.DotNetCoFluentUnit().getSchemeControllerInstance()).m_iCode);
        }

        [Fact]
        public void ConnectsFromTheKeyFile()
        {
            Assert.Equal("Fluent", m_server.Connect().getComponentName());
            Assert.Equal("Fluent", m_server.Connect110().getComponentName());
        }

        [Fact]
        public void ComponentNameAndDescription()
        {
            var unit = m_server.Connect();
            var unit110 = m_server.Connect110();
            // The name is set through one wrapper and read through the other, proving both reach
            // the same server state.
            unit.setComponentName("rod");
            unit110.setComponentDescription("heated rod");
            Assert.Equal("rod", unit110.getComponentName());
            Assert.Equal("heated rod", unit.getComponentDescription());
        }

        [Fact]
        public void IterationsAndCalculate()
        {
            var unit = m_server.Connect();
            var unit110 = m_server.Connect110();
            // A loaded case starts from T = 0 in every cell; each iteration of the three-cell
            // system solves row i for its own cell from the previous values.
            unit.loadCase("rod.cas");
            unit.setNrIterations(1);
            unit.calculate();
            // one Jacobi sweep from 0 gives T = (150, 0, 200)
            Assert.Equal(350f / 3, unit.getOutputParameterValueByName("average-temperature"), 3);
            // The Fluent110 wrapper takes and returns long counts and indices, where the current
            // one uses int.
            unit110.setNrIterations(200L);
            Assert.Equal(200L, unit110.getNrIterations());
            unit110.calculate();
            // the exact solution is T = (325, 350, 375)
            Assert.Equal(350f, unit110.getOutputParameterValueByName("average-temperature"), 2);
        }

        [Fact]
        public void CaseAndDataFiles()
        {
            var unit = m_server.Connect();
            var unit110 = m_server.Connect110();
            // The case is loaded through one wrapper and calculated through the other, so the data
            // saved under both names holds the same 200-iteration result.
            unit110.loadCase("rod.cas");
            unit.setNrIterations(200);
            unit.calculate();
            unit.saveData("rod.dat");
            unit110.saveData("copy.dat");
            // Changes only the server's case in memory; copy.cas written next shows cells 4 while
            // the other settings keep their loaded values.
            unit.setInputParameterValueByName("cells", 4);
            unit110.saveCase("copy.cas");
            Assert.Equal(new[] { "cells 4", "left-temperature 300", "right-temperature 400" }, File.ReadAllLines(m_server.InFolder("copy.cas")));
            unit.saveCase("rod.cas");
            // Loading a case clears the results, so output 0 reads 0 until data is loaded again.
            unit.loadCase("copy.cas");
            Assert.Equal(0f, unit.getOutputParameterValueByIndex(0));
            unit.loadData("rod.dat");
            Assert.Equal(350f, unit.getOutputParameterValueByIndex(0), 2);
            unit110.loadData("copy.dat");
            Assert.Equal(350f, unit110.getOutputParameterValueByIndex(0L), 2);
        }

        [Fact]
        public void InputParameters()
        {
            var unit = m_server.Connect();
            var unit110 = m_server.Connect110();
            unit.loadCase("rod.cas");
            Assert.Equal(3, unit.getNrInputParameters());
            Assert.Equal(3L, unit110.getNrInputParameters());
            // Input parameters are ordered cells, left-temperature, right-temperature, so index 1
            // and index 2 are the two end temperatures.
            Assert.Equal("left-temperature", unit.getInputParameterNameByIndex(1));
            Assert.Equal("right-temperature", unit110.getInputParameterNameByIndex(2L));
            unit.setInputParameterValueByIndex(1, 100);
            unit110.setInputParameterValueByName("right-temperature", 20);
            // The end temperatures feed rows 0 and 2 of the right-hand side; the middle row stays
            // 0. Setting by index and by name through either wrapper ends up in the same place.
            Assert.Equal(new float[] { 100, 0, 20 }, unit.getSparseLinearSystem("temperature").rightHandSide);
            unit.setInputParameterValueByName("left-temperature", 10);
            unit110.setInputParameterValueByIndex(2L, 200);
            Assert.Equal(new float[] { 10, 0, 200 }, unit.getSparseLinearSystem("temperature").rightHandSide);
        }

        [Fact]
        public void OutputParameters()
        {
            var unit = m_server.Connect();
            var unit110 = m_server.Connect110();
            unit.loadCase("rod.cas");
            unit.calculate();
            // Output parameters are ordered average-temperature then residual; each is checked by
            // index through one wrapper and by name through the other.
            Assert.Equal(2, unit.getNrOutputParameters());
            Assert.Equal(2L, unit110.getNrOutputParameters());
            Assert.Equal("average-temperature", unit110.getOutputParameterNameByIndex(0L));
            Assert.Equal("residual", unit.getOutputParameterNameByIndex(1));
            Assert.Equal(unit.getOutputParameterValueByIndex(1), unit110.getOutputParameterValueByName("residual"));
            Assert.Equal(unit110.getOutputParameterValueByIndex(0L), unit.getOutputParameterValueByName("average-temperature"));
        }

        [Fact]
        public void Reports()
        {
            var unit = m_server.Connect();
            var unit110 = m_server.Connect110();
            unit.loadCase("rod.cas");
            unit.setNrIterations(2);
            unit.calculate();
            Assert.Equal(1, unit.getNrReports());
            Assert.Equal(1L, unit110.getNrReports());
            Assert.Equal("residuals", unit.getReportNameByIndex(0));
            Assert.Equal("residuals", unit110.getReportNameByIndex(0L));
            Assert.Equal(unit.getReportDescription("residuals"), unit110.getReportDescription("residuals"));
            // Two iterations give one line per iteration, "iteration residual", and the report
            // bytes are ASCII text.
            Assert.Equal("1 350\n2 175\n", Encoding.ASCII.GetString(unit.getReportBuffer("residuals", "txt")));
            Assert.Equal(unit.getReportBuffer("residuals", "txt"), unit110.getReportBuffer("residuals", "txt"));
        }

        [Fact]
        public void SparseLinearSystems()
        {
            var unit = m_server.Connect();
            unit.loadCase("rod.cas");
            Assert.Equal(new[] { "temperature" }, unit.getSparseLinearSystemNames());
            var storage = unit.getSparseLinearSystem("temperature");
            // Compressed rows of the 3×3 system: row 0 takes entries 0–1, row 1 entries 2–4, row 2
            // entries 5–6, giving the tridiagonal matrix [2 −1 0; −1 2 −1; 0 −1 2] with the end
            // temperatures 300 and 400 as right-hand side.
            Assert.Equal(new[] { 0, 2, 5, 7 }, storage.rowOffsets);
            Assert.Equal(new[] { 0, 1, 0, 1, 2, 1, 2 }, storage.columnIndices);
            Assert.Equal(new float[] { 2, -1, -1, 2, -1, -1, 2 }, storage.values);
            Assert.Equal(new float[] { 300, 0, 400 }, storage.rightHandSide);
        }

        [Fact]
        public void LoggingAndVerbosity()
        {
            var unit = m_server.Connect();
            var controller = unit.getDotNetCoFluentSchemeControllerInstance();
            var logger = new Logger();
            var controllerLogger = new Logger();
            // The unit and its scheme controller keep separate loggers and separate verbosity
            // limits.
            unit.setLoggingObject(logger);
            controller.setLoggingObject(controllerLogger);
            unit.loadCase("rod.cas");
            unit.setNrIterations(3);
            unit.calculate();
            controller.execScheme("(rpsetvar 'x 1)");
            // After both limits drop to 0, the second calculate and the second scheme command log
            // nothing, so the unit's logger keeps exactly the three iteration messages of the
            // first calculate.
            unit.setMaximumVerbosity(0);
            controller.setMaximumVerbosity(0);
            unit.calculate();
            controller.execScheme("(rpsetvar 'x 2)");
            Assert.Equal(3, logger.m_listMessages.Count);
            Assert.Equal("iteration 1 residual 350", logger.m_listMessages[0]);
            Assert.Equal(new[] { "(rpsetvar 'x 1)" }, controllerLogger.m_listMessages);
        }

        [Fact]
        public void SchemeControllerInstances()
        {
            var unit = m_server.Connect();
            // Repeated calls return the same controller object rather than a new proxy each time.
            Assert.Same(unit.getDotNetCoFluentSchemeControllerInstance(), unit.getDotNetCoFluentSchemeControllerInstance());
            unit.getDotNetCoFluentSchemeControllerInstance().setRpVar("x", "1");
            Assert.Equal("1", m_server.Connect110().getSchemeControllerInstance().getRpVar("x"));
            // The raw getSchemeControllerInstance and getCapeUnitControllerInstance results are
            // plain objects that the caller casts to the AAS_CORBA interfaces.
            Assert.Equal("1", ((ICoFluentSchemeController)unit.getSchemeControllerInstance()).getRpVar("x"));
            unit.setComponentName("rod");
            Assert.Equal("rod", ((ICoFluentUnit)unit.getCapeUnitControllerInstance()).getComponentName());
            var unit110 = m_server.Connect110();
            // Obtains a controller before reconnecting, so the checks below show that a reconnect
            // replaces any controller already obtained with one of the new server.
            unit110.getSchemeControllerInstance();
            using (Server other = new Server())
            {
                // Connecting an already connected wrapper to another key file moves it to that
                // server; the values set next must appear only there.
                unit.ConnectToServerFromIorFile(other.m_stringKeyFile);
                unit110.ConnectToServerFromIorFile(other.m_stringKeyFile);
                unit.getDotNetCoFluentSchemeControllerInstance().setRpVar("y", "2");
                unit110.getSchemeControllerInstance().setRpVar("z", "3");
                var otherController = other.Connect().getDotNetCoFluentSchemeControllerInstance();
                Assert.Equal("2", otherController.getRpVar("y"));
                Assert.Equal("3", otherController.getRpVar("z"));
            }
        }

        [Fact]
        public void SchemeCommands()
        {
            var controller = m_server.Connect().getDotNetCoFluentSchemeControllerInstance();
            var controller110 = m_server.Connect110().getSchemeControllerInstance();
            controller.execScheme("(rpsetvar 'time-step 0.5)");
            // Scheme results come back as text, here the printed value of the variable.
            Assert.Equal("0.5", controller110.execSchemeToString("(rpgetvar 'time-step)"));
            controller110.execScheme("(rpsetvar 'time-step 2)");
            Assert.Equal("2", controller.execSchemeToString("(rpgetvar 'time-step)"));
        }

        [Fact]
        public void MenuCommands()
        {
            var controller = m_server.Connect().getDotNetCoFluentSchemeControllerInstance();
            var controller110 = m_server.Connect110().getSchemeControllerInstance();
            controller.doMenuCommand("/file/read-case rod.cas");
            // Reading the case first is needed; /solve/iterate 2 then returns the same residual
            // lines as the report in Reports.
            Assert.Equal("1 350\n2 175\n", controller.doMenuCommandToString("/solve/iterate 2"));
            controller110.doMenuCommand("/file/write-data rod.dat");
            // The first write-data creates rod.dat, three lines for the three cells; writing it
            // again needs an answer to the overwrite question.
            Assert.Equal(3, File.ReadAllLines(m_server.InFolder("rod.dat")).Length);
            // Adding "yes" to the command answers the overwrite question in advance, so the write
            // completes and its progress text is returned.
            Assert.Equal("Writing rod.dat...Done.\n", controller110.doMenuCommandToString("/file/write-data rod.dat yes"));
            // Without the answer, the current wrapper lets the question through as the
            // AAS_CORBA.EYesNoQuestion, whose fields carry the default answer.
            Assert.Equal("no", Assert.Throws<EYesNoQuestion>(() => controller.doMenuCommandToString("/file/write-data rod.dat")).defaultAnswer);
        }

        [Fact]
        public void QuestionsBecomeTheOldWrappersExceptions()
        {
            var controller110 = m_server.Connect110().getSchemeControllerInstance();
            // The Fluent110 wrapper turns each AAS_CORBA question into its own exception type with
            // m_string-prefixed fields; each of the four commands below is missing its final
            // argument, so each raises a different kind of question.
            var yesNo = Assert.Throws<Fluent110.EYesNoQuestion>(() => controller110.doMenuCommandToString("/file/write-case rod.cas"));
            Assert.Equal("OK to overwrite rod.cas? [no]", yesNo.m_stringQuestionPromptWithDefaultAnswer);
            Assert.Equal("no", yesNo.m_stringDefaultAnswer);
            var menu = Assert.Throws<Fluent110.EMenuGetQuestion>(() => controller110.doMenuCommandToString("/file"));
            Assert.Equal("read-case write-case read-data write-data", menu.m_stringQuestionMenu);
            var generic = Assert.Throws<Fluent110.EReadQGenericQuestion>(() => controller110.doMenuCommandToString("/solve/iterate"));
            Assert.Equal("10", generic.m_stringRawDefaultAnswer);
            var unquoted = Assert.Throws<Fluent110.EReadUnquotedString>(() => controller110.doMenuCommandToString("/file/read-data"));
            Assert.Equal("read-data file name", unquoted.m_stringQuestionPrompt);
        }

        [Fact]
        public void RpVariables()
        {
            var controller = m_server.Connect().getDotNetCoFluentSchemeControllerInstance();
            var controller110 = m_server.Connect110().getSchemeControllerInstance();
            controller.setRpVar("flow-time", "0.25");
            Assert.Equal("0.25", controller110.getRpVar("flow-time"));
            controller110.setRpVar("flow-time", "0.5");
            Assert.Equal("0.5", controller.getRpVar("flow-time"));
        }

        [Fact]
        public void FilesOnTheServer()
        {
            var controller = m_server.Connect().getDotNetCoFluentSchemeControllerInstance();
            var controller110 = m_server.Connect110().getSchemeControllerInstance();
            // createFolder reports whether it made the folder: true the first time, false once the
            // folder exists.
            Assert.True(controller.createFolder("results"));
            Assert.False(controller.createFolder("results"));
            controller.uploadFileFromBuffer("results/a.txt", new byte[] { 1, 2, 3 });
            controller110.uploadFileFromBuffer("results/b.txt", new byte[] { 4, 5 });
            // Files uploaded through either controller are read back through the other, so both
            // act on the one server folder.
            Assert.Equal(new byte[] { 1, 2, 3 }, controller110.downloadFileToBuffer("results/a.txt"));
            Assert.Equal(new byte[] { 4, 5 }, controller.downloadFileToBuffer("results/b.txt"));
        }

        [Fact]
        public void TerminateEndsTheServer()
        {
            using (Server server110 = new Server())
            {
                m_server.Connect().terminate();
                server110.Connect110().terminate();
                // Each wrapper's terminate must end its server within 10 seconds, and an ended
                // server leaves no key file behind.
                Assert.True(m_server.m_process.WaitForExit(10000) && server110.m_process.WaitForExit(10000));
                Assert.False(File.Exists(m_server.m_stringKeyFile) || File.Exists(server110.m_stringKeyFile));
            }
        }
    }
}
