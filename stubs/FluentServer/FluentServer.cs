// Stand-in for ANSYS Fluent run "as a Server", which can't be had here: a plain program that solves steady
// 1-D heat conduction in a rod, so that every answer it gives comes from the caller's input.
// Start: mono FluentServer.exe [keyFile]   (aaS_FluentId.txt in the current folder when none is given)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using AAS_CORBA;
using Ch.Elca.Iiop;

namespace FluentServer
{
    /// <summary>
    /// The unit: the rod, its case (input parameters) and data (cell temperatures).
    /// </summary>
    public class FluentUnit : MarshalByRefObject, ICoFluentUnit
    {
        private readonly List<string> m_listInputNames = new List<string>();
        private readonly List<float> m_listInputValues = new List<float>();
        private readonly string[] m_outputNames = { "average-temperature", "residual" };
        private readonly List<double> m_listResiduals = new List<double>();
        private double[] m_temperatures = new double[0];
        private int m_iNrIterations = 10;
        private string m_szName = "Fluent";
        private string m_szDescription = "";
        private ICoLogger m_iCoLogger;
        private int m_iMaximumVerbosity = 1;

        /// <summary>
        /// Set when terminate() is called.
        /// </summary>
        public readonly ManualResetEvent m_eventTerminated = new ManualResetEvent(false);

        /// <summary>
        /// The scheme controller of this unit.
        /// </summary>
        public readonly SchemeController m_schemeController;

        public FluentUnit()
        {
            m_schemeController = new SchemeController(this);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string[] getSparseLinearSystemNames()
        {
            return new string[] { "temperature" };
        }

        /// <summary>
        /// A T = b: 2 on the diagonal, -1 beside it, the end temperatures in b.
        /// </summary>
        public CoSparseLinearSystemStorage getSparseLinearSystem(string p_stringSparseLinearSystemName)
        {
            if (p_stringSparseLinearSystemName != "temperature")
            {
                throw new ArgumentException("Unknown sparse linear system " + p_stringSparseLinearSystemName);
            }
            int iCells = (int)Input("cells");
            List<int> columnIndices = new List<int>();
            List<float> values = new List<float>();
            CoSparseLinearSystemStorage storage = new CoSparseLinearSystemStorage();
            storage.rowOffsets = new int[iCells + 1];
            storage.rightHandSide = new float[iCells];
            for (int iRow = 0; iRow < iCells; iRow++)
            {
                for (int iColumn = Math.Max(0, iRow - 1); iColumn <= Math.Min(iCells - 1, iRow + 1); iColumn++)
                {
                    columnIndices.Add(iColumn);
                    values.Add(iColumn == iRow ? 2 : -1);
                }
                storage.rowOffsets[iRow + 1] = columnIndices.Count;
            }
            storage.columnIndices = columnIndices.ToArray();
            storage.values = values.ToArray();
            storage.rightHandSide[0] += Input("left-temperature");
            storage.rightHandSide[iCells - 1] += Input("right-temperature");
            return storage;
        }

        public void setLoggingObject(ICoLogger p_iCoLogger)
        {
            m_iCoLogger = p_iCoLogger;
        }

        public void setMaximumVerbosity(int p_iVerbosity)
        {
            m_iMaximumVerbosity = p_iVerbosity;
        }

        public string getComponentName()
        {
            return m_szName;
        }

        public void setComponentName(string p_szName)
        {
            m_szName = p_szName;
        }

        public string getComponentDescription()
        {
            return m_szDescription;
        }

        public void setComponentDescription(string p_szDescription)
        {
            m_szDescription = p_szDescription;
        }

        /// <summary>
        /// nrIterations Jacobi sweeps on the temperature system, logging the residual after each.
        /// </summary>
        public void calculate()
        {
            CoSparseLinearSystemStorage storage = getSparseLinearSystem("temperature");
            m_listResiduals.Clear();
            for (int iIteration = 1; iIteration <= m_iNrIterations; iIteration++)
            {
                double[] temperatures = new double[m_temperatures.Length];
                for (int iRow = 0; iRow < temperatures.Length; iRow++)
                {
                    double lfSum = storage.rightHandSide[iRow];
                    double lfDiagonal = 0;
                    for (int i = storage.rowOffsets[iRow]; i < storage.rowOffsets[iRow + 1]; i++)
                    {
                        if (storage.columnIndices[i] == iRow)
                        {
                            lfDiagonal = storage.values[i];
                        }
                        else
                        {
                            lfSum -= storage.values[i] * m_temperatures[storage.columnIndices[i]];
                        }
                    }
                    temperatures[iRow] = lfSum / lfDiagonal;
                }
                m_temperatures = temperatures;
                double lfResidual = 0;
                for (int iRow = 0; iRow < temperatures.Length; iRow++)
                {
                    double lfRowResidual = storage.rightHandSide[iRow];
                    for (int i = storage.rowOffsets[iRow]; i < storage.rowOffsets[iRow + 1]; i++)
                    {
                        lfRowResidual -= storage.values[i] * temperatures[storage.columnIndices[i]];
                    }
                    lfResidual = Math.Max(lfResidual, Math.Abs(lfRowResidual));
                }
                m_listResiduals.Add(lfResidual);
                Log(m_iCoLogger, m_iMaximumVerbosity, string.Format(CultureInfo.InvariantCulture, "iteration {0} residual {1}", iIteration, lfResidual));
            }
        }

        public void setNrIterations(int p_lNrIterations)
        {
            m_iNrIterations = p_lNrIterations;
        }

        public int getNrIterations()
        {
            return m_iNrIterations;
        }

        /// <summary>
        /// Reads the "name value" lines of a case file and sets every cell temperature to 0.
        /// </summary>
        public void loadCase(string p_szCaseFileName)
        {
            string[] lines = File.ReadAllLines(p_szCaseFileName);
            m_listInputNames.Clear();
            m_listInputValues.Clear();
            foreach (string line in lines.Where(l => l.Trim() != ""))
            {
                string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                m_listInputNames.Add(words[0]);
                m_listInputValues.Add(float.Parse(words[1], CultureInfo.InvariantCulture));
            }
            m_temperatures = new double[(int)Input("cells")];
        }

        public void loadData(string p_szDataFileName)
        {
            m_temperatures = File.ReadAllLines(p_szDataFileName).Select(l => double.Parse(l, CultureInfo.InvariantCulture)).ToArray();
        }

        public void saveCase(string p_szCaseFileName)
        {
            File.WriteAllLines(p_szCaseFileName, m_listInputNames.Select((name, i) => name + " " + m_listInputValues[i].ToString("R", CultureInfo.InvariantCulture)));
        }

        public void saveData(string p_szDataFileName)
        {
            File.WriteAllLines(p_szDataFileName, m_temperatures.Select(t => t.ToString("R", CultureInfo.InvariantCulture)));
        }

        public int getNrInputParameters()
        {
            return m_listInputNames.Count;
        }

        public string getInputParameterNameByIndex(int p_iInputParameterIndex)
        {
            return m_listInputNames[p_iInputParameterIndex];
        }

        public void setInputParameterValueByIndex(int p_iInputParameterIndex, float p_lfInputParameterValue)
        {
            m_listInputValues[p_iInputParameterIndex] = p_lfInputParameterValue;
        }

        public void setInputParameterValueByName(string p_stringInputParameterName, float p_lfInputParameterValue)
        {
            m_listInputValues[InputIndex(p_stringInputParameterName)] = p_lfInputParameterValue;
        }

        public int getNrOutputParameters()
        {
            return m_outputNames.Length;
        }

        public string getOutputParameterNameByIndex(int p_iOutputParameterIndex)
        {
            return m_outputNames[p_iOutputParameterIndex];
        }

        public float getOutputParameterValueByIndex(int p_iOutputParameterIndex)
        {
            return (float)(new double[] { m_temperatures.Average(), m_listResiduals.LastOrDefault() }[p_iOutputParameterIndex]);
        }

        public float getOutputParameterValueByName(string p_stringOutputParameterName)
        {
            return getOutputParameterValueByIndex(Index(m_outputNames, p_stringOutputParameterName, "output parameter"));
        }

        public int getNrReports()
        {
            return 1;
        }

        public string getReportNameByIndex(int p_iReportIndex)
        {
            return new string[] { "residuals" }[p_iReportIndex];
        }

        public string getReportDescription(string p_szReportName)
        {
            Index(new string[] { "residuals" }, p_szReportName, "report");
            return "Residual max|b - A T| after each iteration of the last calculation";
        }

        /// <summary>
        /// The residuals report, in format txt only: "iteration residual" a line.
        /// </summary>
        public byte[] getReportBuffer(string p_szReportName, string p_szReportFormat)
        {
            Index(new string[] { "residuals" }, p_szReportName, "report");
            Index(new string[] { "txt" }, p_szReportFormat, "report format");
            StringBuilder report = new StringBuilder();
            for (int i = 0; i < m_listResiduals.Count; i++)
            {
                report.AppendFormat(CultureInfo.InvariantCulture, "{0} {1}\n", i + 1, m_listResiduals[i]);
            }
            return Encoding.ASCII.GetBytes(report.ToString());
        }

        public void terminate()
        {
            m_eventTerminated.Set();
        }

        public MarshalByRefObject getSchemeControllerInstance()
        {
            return m_schemeController;
        }

        public MarshalByRefObject getCapeUnitControllerInstance()
        {
            return this;
        }

        /// <summary>
        /// Sends a message to the logging object, when one is set and the verbosity (1) is within the maximum.
        /// </summary>
        public static void Log(ICoLogger p_iCoLogger, int p_iMaximumVerbosity, string p_szMessage)
        {
            if (p_iCoLogger != null && p_iMaximumVerbosity >= 1)
            {
                p_iCoLogger.logMessage(p_szMessage, 1);
            }
        }

        private float Input(string p_stringName)
        {
            return m_listInputValues[InputIndex(p_stringName)];
        }

        private int InputIndex(string p_stringName)
        {
            return Index(m_listInputNames.ToArray(), p_stringName, "input parameter");
        }

        private static int Index(string[] p_names, string p_stringName, string p_stringWhat)
        {
            int iIndex = Array.IndexOf(p_names, p_stringName);
            if (iIndex < 0)
            {
                throw new ArgumentException("Unknown " + p_stringWhat + " " + p_stringName);
            }
            return iIndex;
        }

        public static void Main(string[] p_args)
        {
            string stringKeyFile = p_args.Length > 0 ? p_args[0] : "aaS_FluentId.txt";
            IiopChannel iiopChannel = new IiopChannel();
            ChannelServices.RegisterChannel(iiopChannel, false);
            FluentUnit fluentUnit = new FluentUnit();
            RemotingServices.Marshal(fluentUnit, "FluentUnit");
            string stringUrl = iiopChannel.GetUrlsForUri("FluentUnit")[0];
            // The key file holds "IOR:" followed by the hex of the URL's ASCII bytes, whereas a
            // standard CORBA stringified IOR hex-encodes a CDR encapsulation of the object
            // reference.
            File.WriteAllText(stringKeyFile + ".tmp", "IOR:" + BitConverter.ToString(Encoding.ASCII.GetBytes(stringUrl)).Replace("-", ""));
            File.Move(stringKeyFile + ".tmp", stringKeyFile);
            Console.WriteLine("Fluent stand-in serving " + stringUrl + ", IOR in " + stringKeyFile);
            fluentUnit.m_eventTerminated.WaitOne();
            // let the reply to terminate() reach the caller before the process ends
            Thread.Sleep(500);
            File.Delete(stringKeyFile);
        }
    }

    /// <summary>
    /// The scheme controller: RP variables, a few scheme expressions, the text menu and files.
    /// </summary>
    public class SchemeController : MarshalByRefObject, ICoFluentSchemeController
    {
        private readonly FluentUnit m_fluentUnit;
        private readonly Dictionary<string, string> m_dictionaryRpVars = new Dictionary<string, string>();
        private ICoLogger m_iCoLogger;
        private int m_iMaximumVerbosity = 1;

        public SchemeController(FluentUnit p_fluentUnit)
        {
            m_fluentUnit = p_fluentUnit;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public bool createFolder(string p_stringLocalFolder)
        {
            bool bNew = !Directory.Exists(p_stringLocalFolder);
            Directory.CreateDirectory(p_stringLocalFolder);
            return bNew;
        }

        public void setLoggingObject(ICoLogger p_iCoLogger)
        {
            m_iCoLogger = p_iCoLogger;
        }

        public void setMaximumVerbosity(int p_lMaximumVerbosity)
        {
            m_iMaximumVerbosity = p_lMaximumVerbosity;
        }

        public void execScheme(string p_szSchemeCommand)
        {
            execSchemeToString(p_szSchemeCommand);
        }

        /// <summary>
        /// Understands (rpsetvar 'name value) and (rpgetvar 'name); refuses anything else.
        /// </summary>
        public string execSchemeToString(string p_szSchemeCommand)
        {
            FluentUnit.Log(m_iCoLogger, m_iMaximumVerbosity, p_szSchemeCommand);
            Match match = Regex.Match(p_szSchemeCommand.Trim(), @"^\(rpsetvar '(\S+) (.+)\)$");
            if (match.Success)
            {
                setRpVar(match.Groups[1].Value, match.Groups[2].Value);
                return match.Groups[2].Value;
            }
            match = Regex.Match(p_szSchemeCommand.Trim(), @"^\(rpgetvar '(\S+)\)$");
            if (match.Success)
            {
                return getRpVar(match.Groups[1].Value);
            }
            throw new ArgumentException("Unknown scheme command " + p_szSchemeCommand);
        }

        public void doMenuCommand(string p_szMenuCommand)
        {
            doMenuCommandToString(p_szMenuCommand);
        }

        /// <summary>
        /// Runs a text-menu command and returns what it printed; a missing answer raises Fluent's question.
        /// </summary>
        public string doMenuCommandToString(string p_szMenuCommand)
        {
            FluentUnit.Log(m_iCoLogger, m_iMaximumVerbosity, p_szMenuCommand);
            string[] words = p_szMenuCommand.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "/file":
                    throw new EMenuGetQuestion { questionType = 4, questionPrompt = "/file>", questionHelp = "Commands of the file menu", questionMenu = "read-case write-case read-data write-data" };
                case "/solve":
                    throw new EMenuGetQuestion { questionType = 4, questionPrompt = "/solve>", questionHelp = "Commands of the solve menu", questionMenu = "iterate" };
                case "/solve/iterate":
                    if (words.Length < 2)
                    {
                        string stringDefault = m_fluentUnit.getNrIterations().ToString(CultureInfo.InvariantCulture);
                        throw new EReadQGenericQuestion { questionType = 3, questionPromptWithDefaultAnswer = "number of iterations [" + stringDefault + "]", rawDefaultAnswer = stringDefault, questionHelp = "How many iterations to run", questionMessage = "" };
                    }
                    m_fluentUnit.setNrIterations(int.Parse(words[1], CultureInfo.InvariantCulture));
                    m_fluentUnit.calculate();
                    return Encoding.ASCII.GetString(m_fluentUnit.getReportBuffer("residuals", "txt"));
                case "/file/read-case":
                case "/file/write-case":
                case "/file/read-data":
                case "/file/write-data":
                    if (words.Length < 2)
                    {
                        throw new EReadUnquotedString { questionType = 2, questionPrompt = words[0].Substring(6) + " file name", defaultAnswer = "", questionHelp = "Name of the file", questionMessage = "" };
                    }
                    if (words[0].Contains("write") && File.Exists(words[1]) && words.Last() != "yes")
                    {
                        throw new EYesNoQuestion { questionType = 1, questionPromptWithDefaultAnswer = "OK to overwrite " + words[1] + "? [no]", defaultAnswer = "no", questionHelp = "yes overwrites the file", questionMessage = words[1] + " exists" };
                    }
                    switch (words[0])
                    {
                        case "/file/read-case":
                            m_fluentUnit.loadCase(words[1]);
                            break;
                        case "/file/write-case":
                            m_fluentUnit.saveCase(words[1]);
                            break;
                        case "/file/read-data":
                            m_fluentUnit.loadData(words[1]);
                            break;
                        default:
                            m_fluentUnit.saveData(words[1]);
                            break;
                    }
                    return (words[0].Contains("read") ? "Reading " : "Writing ") + words[1] + "...Done.\n";
            }
            throw new ArgumentException("Unknown menu command " + p_szMenuCommand);
        }

        public void setRpVar(string p_szRpVar, string p_szRpVarValue)
        {
            m_dictionaryRpVars[p_szRpVar] = p_szRpVarValue;
        }

        public string getRpVar(string p_szRpVar)
        {
            return m_dictionaryRpVars[p_szRpVar];
        }

        public void uploadFileFromBuffer(string p_szFileName, byte[] p_pFileContent)
        {
            File.WriteAllBytes(p_szFileName, p_pFileContent);
        }

        public byte[] downloadFileToBuffer(string p_szFileName)
        {
            return File.ReadAllBytes(p_szFileName);
        }
    }
}
