/*
 * Wraps remote CORBA objects reached over an IIOP channel in plain .NET classes.
 * ConnectToServerFromIorFile must run first. It registers the channel, reads an IOR string from a
 * file, connects a proxy for the unit interface and fetches that unit's scheme controller. Every
 * other DotNetCoFluentUnit method forwards to the unit proxy. getSchemeControllerInstance lazily
 * wraps the controller in a DotNetCoFluentSchemeController that forwards scheme, menu, variable
 * and file calls. The four question exception classes copy the fields of the matching CORBA
 * exceptions so doMenuCommandToString can rethrow them as local types, while ICoFluentUnitError
 * carries a numeric code and descriptive strings for connection failures.
 */
using System;

namespace MELMEDEX.AAS110.FLUENT
{
    /// <summary>
    /// Local copy of the CORBA yes/no question, thrown by doMenuCommandToString when the remote
    /// command raises that question instead of returning text. The base Exception constructor gets
    /// no message, so the question data is reachable only through the properties below, not through
    /// Message.
    /// </summary>
    public class EYesNoQuestion : Exception
    {
        public EYesNoQuestion(AAS_CORBA.EYesNoQuestion p_CorbaQuestion)
        {
            // The question type arrives from the CORBA exception and is kept as a long alongside
            // the four copied strings.
            m_iQuestionType = p_CorbaQuestion.questionType;

            m_stringQuestionPromptWithDefaultAnswer = p_CorbaQuestion.questionPromptWithDefaultAnswer;
            m_stringDefaultAnswer = p_CorbaQuestion.defaultAnswer;
            m_stringQuestionHelp = p_CorbaQuestion.questionHelp;
            m_stringQuestionMessage = p_CorbaQuestion.questionMessage;
        }
        public long m_iQuestionType
        {
            get;
            private set;
        }
        public string m_stringQuestionPromptWithDefaultAnswer
        {
            get;
            private set;
        }
        public string m_stringDefaultAnswer
        {
            get;
            private set;
        }
        public string m_stringQuestionHelp
        {
            get;
            private set;
        }
        public string m_stringQuestionMessage
        {
            get;
            private set;
        }
    }
    /// <summary>
    /// Same shape as EYesNoQuestion, except it stores the plain questionPrompt rather than a prompt
    /// that carries the default answer.
    /// </summary>
    public class EReadUnquotedString : Exception
    {
        public EReadUnquotedString(AAS_CORBA.EReadUnquotedString p_CorbaQuestion)
        {
            m_iQuestionType = p_CorbaQuestion.questionType;

            m_stringQuestionPrompt = p_CorbaQuestion.questionPrompt;
            m_stringDefaultAnswer = p_CorbaQuestion.defaultAnswer;
            m_stringQuestionHelp = p_CorbaQuestion.questionHelp;
            m_stringQuestionMessage = p_CorbaQuestion.questionMessage;
        }
        public long m_iQuestionType
        {
            get;
            private set;
        }
        public string m_stringQuestionPrompt
        {
            get;
            private set;
        }
        public string m_stringDefaultAnswer
        {
            get;
            private set;
        }
        public string m_stringQuestionHelp
        {
            get;
            private set;
        }
        public string m_stringQuestionMessage
        {
            get;
            private set;
        }
    }
    /// <summary>
    /// Same shape as EYesNoQuestion, except the default answer is copied from rawDefaultAnswer into
    /// its own differently named property.
    /// </summary>
    public class EReadQGenericQuestion : Exception
    {
        public EReadQGenericQuestion(AAS_CORBA.EReadQGenericQuestion p_CorbaQuestion)
        {
            m_iQuestionType = p_CorbaQuestion.questionType;

            m_stringQuestionPromptWithDefaultAnswer = p_CorbaQuestion.questionPromptWithDefaultAnswer;
            m_stringRawDefaultAnswer = p_CorbaQuestion.rawDefaultAnswer;
            m_stringQuestionHelp = p_CorbaQuestion.questionHelp;
            m_stringQuestionMessage = p_CorbaQuestion.questionMessage;
        }
        public long m_iQuestionType
        {
            get;
            private set;
        }
        public string m_stringQuestionPromptWithDefaultAnswer
        {
            get;
            private set;
        }
        public string m_stringRawDefaultAnswer
        {
            get;
            private set;
        }
        public string m_stringQuestionHelp
        {
            get;
            private set;
        }
        public string m_stringQuestionMessage
        {
            get;
            private set;
        }
    }
    /// <summary>
    /// Unlike the other question types it has no default answer or message field; it carries the
    /// menu string instead, copied from questionMenu.
    /// </summary>
    public class EMenuGetQuestion : Exception
    {
        public EMenuGetQuestion(AAS_CORBA.EMenuGetQuestion p_CorbaQuestion)
        {
            m_iQuestionType = p_CorbaQuestion.questionType;

            m_stringQuestionPrompt = p_CorbaQuestion.questionPrompt;
            m_stringQuestionHelp = p_CorbaQuestion.questionHelp;
            m_stringQuestionMenu = p_CorbaQuestion.questionMenu;
        }
        public long m_iQuestionType
        {
            get;
            private set;
        }
        public string m_stringQuestionPrompt
        {
            get;
            private set;
        }
        public string m_stringQuestionHelp
        {
            get;
            private set;
        }
        public string m_stringQuestionMenu
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Error type raised by the connection code; the shown code uses codes 1 to 4, while both short
    /// constructors leave the code at 0.
    /// </summary>
    public class ICoFluentUnitError : Exception
    {
        /// <summary>
        /// All string properties stay null here; only the code is set.
        /// </summary>
        public ICoFluentUnitError()
        {
            m_iCode = 0;
        }
        /// <summary>
        /// The single string is stored as both name and description, and scope, interface,
        /// operation and extra info stay null.
        /// </summary>
        public ICoFluentUnitError (string str)
        {
            m_iCode = 0;
            m_stringName = str;
            m_stringDescription = str;
        }
        /// <summary>
        /// Full form used by this document's throw sites, which pass the class name as scope and
        /// interface name, the raising method as operation, and an empty string as extra info.
        /// </summary>
        public ICoFluentUnitError (System.Int64 p_iCode, string p_stringName, string p_stringDescription  , string p_stringScope, string p_stringInterfaceName, string p_stringOperation, string p_stringMoreInfo)
        {
            m_iCode = p_iCode;
            m_stringName = p_stringName;
            m_stringDescription = p_stringDescription;
            m_stringScope = p_stringScope;
            m_stringInterfaceName = p_stringInterfaceName;
            m_stringOperation = p_stringOperation;
            m_stringMoreInfo = p_stringMoreInfo;
        }

        public System.Int64 m_iCode
        {
            get;
            private set;
        }

        public string m_stringName
        {
            get;
            private set;
        }

        public string m_stringDescription
        {
            get;
            private set;
        }

        public string m_stringScope
        {
            get;
            private set;
        }

        public string m_stringInterfaceName
        {
            get;
            private set;
        }

        public string m_stringOperation
        {
            get;
            private set;
        }

        public string m_stringMoreInfo
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Holds the unit proxy, its scheme controller proxy and a cached controller wrapper; none of
    /// these is set until ConnectToServerFromIorFile succeeds.
    /// </summary>
    public class DotNetCoFluentUnit
    {
        public DotNetCoFluentUnit()
        {
        }
        /// <summary>
        /// Steps run in order: register the channel, read the IOR, connect the unit, fetch the
        /// controller. Codes thrown are 2 for a missing file, 3 for a null unit proxy and 4 for a
        /// null controller, and each of these paths unregisters the channel first.
        /// </summary>
        public void ConnectToServerFromIorFile(string p_stringIorFile)
        {
            Ch.Elca.Iiop.IiopChannel iiopChannel = new Ch.Elca.Iiop.IiopChannel();
            if (null == iiopChannel)
            {
                throw new ICoFluentUnitError(1, "Invalid IIOP Channel", "IIOP Channel cannot be instantiated", "DotNetCoFluentUnit", "DotNetCoFluentUnit", "ConnectToServerFromIorFile", "");
            }
            try
            {
                // RegisterChannel throws if the channel is already registered, for example on a
                // repeat connect. The empty catch swallows that and any other registration error,
                // and the method continues.
                System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(iiopChannel, false);
            }
            catch 
            {}

            if (System.IO.File.Exists(p_stringIorFile))
            {
                // The whole file content, including any trailing line break, becomes the IOR
                // string kept in the ior property.
                System.IO.StreamReader strReader = new System.IO.StreamReader(p_stringIorFile);
                ior = strReader.ReadToEnd();
                strReader.Close();
            }
            else
            {
                System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(iiopChannel);
                throw new ICoFluentUnitError(2, "Invalid Fluent key file", "Cannot open Fluent aaS key", "DotNetCoFluentUnit", "DotNetCoFluentUnit", "ConnectToServerFromIorFile", "");
            }

            // The IOR text is turned into a proxy typed as the unit interface, and later calls on
            // it go over the registered IIOP channel.
            iCoFluentUnit = (AAS_CORBA.ICoFluentUnit)System.Runtime.Remoting.RemotingServices.Connect(typeof(AAS_CORBA.ICoFluentUnit), ior);
            if (null == iCoFluentUnit)
            {
                System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(iiopChannel); 

                throw new ICoFluentUnitError(3, "Connection failure", "Cannot connect with iCoFluentUnit server", "DotNetCoFluentUnit", "DotNetCoFluentUnit", "ConnectToServerFromIorFile", "");
            }

            // This is the first call made through the unit proxy; any remote exception from it
            // propagates uncaught, and the channel is not unregistered on that path.
            iCoFluentSchemeController = (AAS_CORBA.ICoFluentSchemeController)iCoFluentUnit.getSchemeControllerInstance();
            // Clearing the cached wrapper makes getSchemeControllerInstance wrap the newly fetched
            // controller after a reconnect instead of returning one bound to an earlier proxy.
            dotNetCoFluentSchemeController = null;
            if (null == iCoFluentSchemeController)
            {
                System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(iiopChannel);
                throw new ICoFluentUnitError(4, "Scheme interpreter access failure", "Cannot retrieve iCoFluentSchemeController interface", "DotNetCoFluentUnit", "DotNetCoFluentUnit", "ConnectToServerFromIorFile", "");
            }
        }

        /// <summary>
        /// This and the following methods forward straight to the unit proxy; called before a
        /// successful connect, the null property makes them throw NullReferenceException.
        /// </summary>
        public string getComponentName()
        {
            return iCoFluentUnit.getComponentName();
        }
        public void setComponentName(string p_szName)
        {
            iCoFluentUnit.setComponentName(p_szName);
        }
        public string getComponentDescription()
        {
            return iCoFluentUnit.getComponentDescription();
        }
        public void setComponentDescription(string p_szDescription)
        {
            iCoFluentUnit.setComponentDescription(p_szDescription);
        }

        public void calculate()
        {
            iCoFluentUnit.calculate();
        }

        public void setNrIterations(System.Int64 p_lNrIterations)
        {
            // The Int64 argument is narrowed with an unchecked cast under default compiler
            // settings: 4294967297 (2^32 + 1) keeps only its low 32 bits and arrives as 1. The
            // index-based methods below narrow their indexes the same way.
            iCoFluentUnit.setNrIterations((int)p_lNrIterations);
        }
        public System.Int64 getNrIterations()
        {
            return iCoFluentUnit.getNrIterations();
        }

        /// <summary>
        /// File names are passed through unchanged, so they are interpreted by the remote side, not
        /// resolved against the local file system.
        /// </summary>
        public void loadCase(string p_szCaseFileName)
        {
            iCoFluentUnit.loadCase(p_szCaseFileName);
        }
        public void loadData(string p_szDataFileName)
        {
            iCoFluentUnit.loadData(p_szDataFileName);
        }

        public void saveCase(string p_szCaseFileName)
        {
            iCoFluentUnit.saveCase(p_szCaseFileName);
        }
        public void saveData(string p_szDataFileName)
        {
            iCoFluentUnit.saveData(p_szDataFileName);
        }

        /// <summary>
        /// Input parameters are enumerated by getting this count, then reading each name by index;
        /// values are sent as System.Single whether set by index or by name.
        /// </summary>
        public System.Int64 getNrInputParameters()
        {
            return iCoFluentUnit.getNrInputParameters();
        }
        public string getInputParameterNameByIndex(System.Int64 p_lInputParameterIndex)
        {
            return iCoFluentUnit.getInputParameterNameByIndex((int)p_lInputParameterIndex);
        }
        public void setInputParameterValueByIndex( System.Int64 p_lInputParameterIndex, System.Single p_lfInputParameterValue )
        {
            iCoFluentUnit.setInputParameterValueByIndex((int)p_lInputParameterIndex, p_lfInputParameterValue);
        }
        public void setInputParameterValueByName(string p_stringInputParameterName, System.Single p_lfInputParameterValue )
        {
            iCoFluentUnit.setInputParameterValueByName(p_stringInputParameterName, p_lfInputParameterValue);
        }

        /// <summary>
        /// Output parameters follow the same count-then-index pattern as inputs, and values come
        /// back as System.Single.
        /// </summary>
        public System.Int64 getNrOutputParameters()
        {
            return iCoFluentUnit.getNrOutputParameters();
        }
        public string getOutputParameterNameByIndex(System.Int64 p_lOutputParameterIndex)
        {
            return iCoFluentUnit.getOutputParameterNameByIndex((int)p_lOutputParameterIndex);
        }
        public System.Single getOutputParameterValueByIndex(System.Int64 p_lOutputParameterIndex)
        {
            return iCoFluentUnit.getOutputParameterValueByIndex((int)p_lOutputParameterIndex);
        }
        public System.Single getOutputParameterValueByName(string p_stringOutputParameterName)
        {
            return iCoFluentUnit.getOutputParameterValueByName(p_stringOutputParameterName);
        }

        /// <summary>
        /// Report names come from this count plus getReportNameByIndex; the description and buffer
        /// calls then take a name, not an index.
        /// </summary>
        public System.Int64 getNrReports()
        {
            return iCoFluentUnit.getNrReports();

        }
        public string getReportNameByIndex(System.Int64 p_lReportIndex)
        {
            return iCoFluentUnit.getReportNameByIndex((int)p_lReportIndex);
        }

        public string getReportDescription(string p_szReportName)
        {
            return iCoFluentUnit.getReportDescription(p_szReportName);
        }

        /// <summary>
        /// The format string is passed through unchanged and the returned byte array is handed to
        /// the caller as received from the proxy.
        /// </summary>
        public System.Byte[] getReportBuffer(string p_szReportName, string p_szReportFormat)
        {
            return iCoFluentUnit.getReportBuffer(p_szReportName, p_szReportFormat);
        }
        public void terminate()
        {
            iCoFluentUnit.terminate();
        }

        /// <summary>
        /// Creates the wrapper on first use and returns the same instance on later calls until a
        /// reconnect clears it. It throws code 3, with a different description than the connect
        /// method's code 3, when no controller proxy exists yet.
        /// </summary>
        public DotNetCoFluentSchemeController getSchemeControllerInstance()
        {
            if (null == dotNetCoFluentSchemeController)
            {
                if (null != iCoFluentSchemeController )
                {
                    dotNetCoFluentSchemeController = new DotNetCoFluentSchemeController(iCoFluentSchemeController);
                }
                else
                {
                    throw new ICoFluentUnitError(3, "Connection failure", "Cannot connect with Fluent server", "DotNetCoFluentUnit", "DotNetCoFluentUnit", "getSchemeControllerInstance", "");
                }
            }

            return dotNetCoFluentSchemeController;
        }

        /// <summary>
        /// Set only by ConnectToServerFromIorFile from the IOR file's text.
        /// </summary>
        public string ior 
        { 
            get; 
            private set;
        }
        public string name
        { 
            get; 
            private set;
        }

        /// <summary>
        /// Proxies obtained during connect; the setters are private, so only
        /// ConnectToServerFromIorFile assigns them.
        /// </summary>
        public AAS_CORBA.ICoFluentUnit iCoFluentUnit
        { 
            get; 
            private set;
        }
        public AAS_CORBA.ICoFluentSchemeController iCoFluentSchemeController
        { 
            get; 
            private set;
        }

        /// <summary>
        /// Cache filled by getSchemeControllerInstance and cleared on each connect.
        /// </summary>
        public DotNetCoFluentSchemeController dotNetCoFluentSchemeController
        { 
            get; 
            private set;
        }
    }

    /// <summary>
    /// Forwarding wrapper around one controller proxy, which it keeps for its whole lifetime.
    /// </summary>
    public class DotNetCoFluentSchemeController
    {
        public DotNetCoFluentSchemeController(AAS_CORBA.ICoFluentSchemeController p_iCoFluentSchemeController)
        {
            iCoFluentSchemeController = p_iCoFluentSchemeController;
        }
        /// <summary>
        /// Runs a scheme command whose output is discarded; execSchemeToString returns that output
        /// as a string instead.
        /// </summary>
        public void execScheme(string p_szSchemeCommand)
        {
            iCoFluentSchemeController.execScheme(p_szSchemeCommand);
        }
        public string execSchemeToString(string p_szSchemeCommand)
        {
            return iCoFluentSchemeController.execSchemeToString(p_szSchemeCommand);
        }

        /// <summary>
        /// Unlike doMenuCommandToString, this does not translate question exceptions, so a question
        /// raised here reaches the caller as its CORBA type.
        /// </summary>
        public void doMenuCommand(string p_szMenuCommand)
        {
            iCoFluentSchemeController.doMenuCommand(p_szMenuCommand);
        }
        /// <summary>
        /// Maps each of the four CORBA question exceptions to the local class of the same name, and
        /// lets every other exception propagate unchanged. The CORBA exception is not passed on as
        /// an inner exception, so its stack trace is not carried with the new one.
        /// </summary>
        public string doMenuCommandToString(string p_szMenuCommand)
        {
            try
            {
                return iCoFluentSchemeController.doMenuCommandToString(p_szMenuCommand);
            }
            catch (AAS_CORBA.EYesNoQuestion CorbaQuestion)
            {
                throw new EYesNoQuestion(CorbaQuestion);
 
            }
            catch (AAS_CORBA.EMenuGetQuestion CorbaQuestion)
            {
                throw new EMenuGetQuestion(CorbaQuestion);

            }
            catch (AAS_CORBA.EReadQGenericQuestion CorbaQuestion)
            {
                throw new EReadQGenericQuestion(CorbaQuestion);

            }
            catch (AAS_CORBA.EReadUnquotedString CorbaQuestion)
            {
                throw new EReadUnquotedString(CorbaQuestion);

            }
        }
        /// <summary>
        /// Both the variable name and its value are passed as strings; getRpVar returns the value
        /// as a string too.
        /// </summary>
        public void setRpVar(string p_szRpVar, string p_szRpVarValue)
        {
            iCoFluentSchemeController.setRpVar(p_szRpVar, p_szRpVarValue);
        }

        public string getRpVar(string p_szRpVar)
        {
            return iCoFluentSchemeController.getRpVar(p_szRpVar);
        }

        /// <summary>
        /// Sends the whole byte array under the given file name, and downloadFileToBuffer returns a
        /// named file's full content as a byte array.
        /// </summary>
        public void uploadFileFromBuffer(string p_szFileName, System.Byte[] p_pFileContent)
        {
            iCoFluentSchemeController.uploadFileFromBuffer(p_szFileName, p_pFileContent);
        }

        public System.Byte[] downloadFileToBuffer(string p_szFileName)
        {
            return iCoFluentSchemeController.downloadFileToBuffer(p_szFileName);
        }

        public AAS_CORBA.ICoFluentSchemeController iCoFluentSchemeController
        { 
            get; 
            private set;
        }
    }
}
