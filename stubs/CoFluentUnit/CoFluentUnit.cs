// Stand-in for the assembly that Fluent's IDL generates: the AAS_CORBA types that the wrappers of src/ call,
// declared from their callers (only the members they call).
using System;
using System.Runtime.Serialization;
using omg.org.CORBA;

namespace AAS_CORBA
{
    /// <summary>
    /// Logging object that Fluent calls with each message and its verbosity.
    /// </summary>
    public interface ICoLogger
    {
        void logMessage(string p_szMessage, int p_iVerbosity);
    }

    /// <summary>
    /// Sparse linear system A x = b, A in compressed rows.
    /// </summary>
    [Serializable]
    public struct CoSparseLinearSystemStorage
    {
        /// <summary>
        /// Start of each row in columnIndices and values, then their length.
        /// </summary>
        public int[] rowOffsets;
        public int[] columnIndices;
        public float[] values;
        public float[] rightHandSide;
    }

    /// <summary>
    /// The Fluent unit.
    /// </summary>
    public interface ICoFluentUnit
    {
        string[] getSparseLinearSystemNames();
        CoSparseLinearSystemStorage getSparseLinearSystem(string p_stringSparseLinearSystemName);
        void setLoggingObject(ICoLogger p_iCoLogger);
        void setMaximumVerbosity(int p_iVerbosity);
        string getComponentName();
        void setComponentName(string p_szName);
        string getComponentDescription();
        void setComponentDescription(string p_szDescription);
        void calculate();
        void setNrIterations(int p_lNrIterations);
        int getNrIterations();
        void loadCase(string p_szCaseFileName);
        void loadData(string p_szDataFileName);
        void saveCase(string p_szCaseFileName);
        void saveData(string p_szDataFileName);
        int getNrInputParameters();
        string getInputParameterNameByIndex(int p_iInputParameterIndex);
        void setInputParameterValueByIndex(int p_iInputParameterIndex, float p_lfInputParameterValue);
        void setInputParameterValueByName(string p_stringInputParameterName, float p_lfInputParameterValue);
        int getNrOutputParameters();
        string getOutputParameterNameByIndex(int p_iOutputParameterIndex);
        float getOutputParameterValueByIndex(int p_iOutputParameterIndex);
        float getOutputParameterValueByName(string p_stringOutputParameterName);
        int getNrReports();
        string getReportNameByIndex(int p_iReportIndex);
        string getReportDescription(string p_szReportName);
        byte[] getReportBuffer(string p_szReportName, string p_szReportFormat);
        void terminate();
        MarshalByRefObject getSchemeControllerInstance();
        MarshalByRefObject getCapeUnitControllerInstance();
    }

    /// <summary>
    /// Fluent's scheme interpreter and text menu.
    /// </summary>
    public interface ICoFluentSchemeController
    {
        bool createFolder(string p_stringLocalFolder);
        void setLoggingObject(ICoLogger p_iCoLogger);
        void setMaximumVerbosity(int p_lMaximumVerbosity);
        void execScheme(string p_szSchemeCommand);
        string execSchemeToString(string p_szSchemeCommand);
        void doMenuCommand(string p_szMenuCommand);
        string doMenuCommandToString(string p_szMenuCommand);
        void setRpVar(string p_szRpVar, string p_szRpVarValue);
        string getRpVar(string p_szRpVar);
        void uploadFileFromBuffer(string p_szFileName, byte[] p_pFileContent);
        byte[] downloadFileToBuffer(string p_szFileName);
    }

    /// <summary>
    /// Fluent asks a yes/no question.
    /// </summary>
    [Serializable]
    public class EYesNoQuestion : AbstractUserException
    {
        public int questionType;
        public string questionPromptWithDefaultAnswer;
        public string defaultAnswer;
        public string questionHelp;
        public string questionMessage;

        public EYesNoQuestion()
        {
        }

        protected EYesNoQuestion(SerializationInfo p_info, StreamingContext p_context) : base(p_info, p_context)
        {
        }
    }

    /// <summary>
    /// Fluent asks for a string, such as a file name.
    /// </summary>
    [Serializable]
    public class EReadUnquotedString : AbstractUserException
    {
        public int questionType;
        public string questionPrompt;
        public string defaultAnswer;
        public string questionHelp;
        public string questionMessage;

        public EReadUnquotedString()
        {
        }

        protected EReadUnquotedString(SerializationInfo p_info, StreamingContext p_context) : base(p_info, p_context)
        {
        }
    }

    /// <summary>
    /// Fluent asks for a value, such as a number.
    /// </summary>
    [Serializable]
    public class EReadQGenericQuestion : AbstractUserException
    {
        public int questionType;
        public string questionPromptWithDefaultAnswer;
        public string rawDefaultAnswer;
        public string questionHelp;
        public string questionMessage;

        public EReadQGenericQuestion()
        {
        }

        protected EReadQGenericQuestion(SerializationInfo p_info, StreamingContext p_context) : base(p_info, p_context)
        {
        }
    }

    /// <summary>
    /// Fluent asks for a command of a menu.
    /// </summary>
    [Serializable]
    public class EMenuGetQuestion : AbstractUserException
    {
        public int questionType;
        public string questionPrompt;
        public string questionHelp;
        public string questionMenu;

        public EMenuGetQuestion()
        {
        }

        protected EMenuGetQuestion(SerializationInfo p_info, StreamingContext p_context) : base(p_info, p_context)
        {
        }
    }
}
