using System;

using Ch.Elca.Iiop.Idl;
using Ch.Elca.Iiop;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.IO;

namespace AAS_CORBA
{

    /// <summary>
    /// Error raised by the Fluent Application as a Service wrappers.
    /// </summary>
    public class DotNetCoFluentUnitError : Exception
    {
        /// <summary>
        /// default constructor clears all data
        /// </summary>
        public DotNetCoFluentUnitError()
        {
            // Code 0, with the name, description and other strings left null, so anything that
            // reads this error must allow for null text.
            m_iCode = 0;
        }

        /// <summary>
        /// this constructor uses the given string as error name and description
        /// </summary>
        /// <param name="str">the string</param>
        public DotNetCoFluentUnitError(string str)
        {
            // The text goes into name and description only. Scope, interface, operation and
            // more-info stay null, and the base Exception gets no message from it, so Message
            // shows the framework default.
            m_iCode = 0;
            m_stringName = str;
            m_stringDescription = str;
        }

        ///<summary>
        ///			Standard constructor
        ///</summary>
        /// <param name="p_iCode">Error Code</param>
        /// <param name="p_stringName">Error Name</param>
        /// <param name="p_stringDescription">Description</param>
        /// <param name="p_stringScope">Context of error</param>
        /// <param name="p_stringInterfaceName">Name of the interface raising the error</param>
        /// <param name="p_stringOperation">Name of the operation raising the error</param>
        /// <param name="p_stringMoreInfo">Additional information</param>
        public DotNetCoFluentUnitError(long p_iCode, string p_stringName, string p_stringDescription, string p_stringScope, string p_stringInterfaceName, string p_stringOperation, string p_stringMoreInfo)
        {
            // Codes raised in this file: 1 when the channel cannot be created, 2 when the IOR file
            // is missing, 3 when there is no unit proxy or no scheme controller to wrap, and 4
            // when there is no scheme controller after connecting.
            m_iCode = p_iCode;
            m_stringName = p_stringName;
            m_stringDescription = p_stringDescription;
            m_stringScope = p_stringScope;
            m_stringInterfaceName = p_stringInterfaceName;
            m_stringOperation = p_stringOperation;
            m_stringMoreInfo = p_stringMoreInfo;
        }

        /// <summary>
        /// Fluent internal error code.
        /// </summary>
        public long m_iCode { get; private set; }

        /// <summary>
        /// Fluent internal error name.
        /// </summary>
        public string m_stringName { get; private set; }

        /// <summary>
        /// Fluent internal error description.
        /// </summary>
        public string m_stringDescription { get; private set; }

        /// <summary>
        /// Fluent internal error scope.
        /// </summary>
        public string m_stringScope { get; private set; }

        /// <summary>
        /// Name of the interface raising the error.
        /// </summary>
        public string m_stringInterfaceName { get; private set; }

        /// <summary>
        /// Name of the operation raising the error.
        /// </summary>
        public string m_stringOperation { get; private set; }

        /// <summary>
        /// Fluent internal error  more info.
        /// </summary>
        public string m_stringMoreInfo { get; private set; }

    }//DotNetCoFluentUnitError

    /// <summary>
    /// Manage CFD Simulations with Fluent
    /// </summary>
    public class DotNetCoFluentUnit : ICoFluentUnit, IIdlEntity
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public DotNetCoFluentUnit()
        {

        }

        #region ICoFluentUnit
        /// <summary>
        /// Return sparse linear system names.
        /// </summary>
        public string[] getSparseLinearSystemNames()
        {
            // This forwards unchanged. iCoFluentUnit is null until ConnectToServerFromIorFile
            // succeeds, so calling this earlier throws NullReferenceException.
            return iCoFluentUnit.getSparseLinearSystemNames();
        }


        /// <summary>
        /// Return sparse linear system.  
        /// [in] SparseLinearSystemName - Sparse linear system name.
        /// </summary>
        public CoSparseLinearSystemStorage getSparseLinearSystem(string p_stringSparseLinearSystemName)
        {
            return iCoFluentUnit.getSparseLinearSystem(p_stringSparseLinearSystemName);
        }

        #endregion

        #region helper methods
        /// <summary>
        /// Connect to the Fluent server whose IOR is stored in the given file.
        /// </summary>
        /// <param name="p_stringIorFile">path of the IOR file</param>
        public void ConnectToServerFromIorFile(string p_stringIorFile)
        {
            // The IIOP channel is registered before RemotingServices.Connect builds the proxy for
            // the IOR. Each failure this method detects itself unregisters the channel before
            // throwing.
            IiopChannel iiopChannel = new IiopChannel();
            if (iiopChannel == null)
            {
                throw new DotNetCoFluentUnitError(1, "Invalid IIOP Channel", "IIOP Channel cannot be instantiated", "DotNetCoFluentUnit", "DotNetCoFluentUnit", "ConnectToServerFromIorFile", "");
            }

            // Register the channel for communication
            try
            {
                // Any exception is swallowed, for example when a channel of the same name is
                // already registered, so a repeated call still goes on to read the file and
                // connect.
                ChannelServices.RegisterChannel(iiopChannel, false);
            }
            catch { }

            // Read the IOR file
            if (!File.Exists(p_stringIorFile))
            {
                ChannelServices.UnregisterChannel(iiopChannel);
                throw new DotNetCoFluentUnitError(2, "Invalid Fluent key file", "Cannot open Fluent aaS key", "DotNetCoFluentUnit", "DotNetCoFluentUnit", "ConnectToServerFromIorFile", "");
            }
            // The whole file content, unchanged and with any trailing line break, is passed to
            // Connect as the IOR and kept in the ior property.
            StreamReader streamReader = new StreamReader(p_stringIorFile);
            ior = streamReader.ReadToEnd();
            streamReader.Close();

            // Connect to the Proxy side using IOR
            iCoFluentUnit = (ICoFluentUnit)RemotingServices.Connect(typeof(ICoFluentUnit), ior);
            // Connect builds a proxy without contacting the server, so an unreachable server shows
            // up as an exception from the first remote call below, not through this check.
            if (iCoFluentUnit == null)
            {
                ChannelServices.UnregisterChannel(iiopChannel);
                throw new DotNetCoFluentUnitError(3, "Connection failure", "Cannot connect with iCoFluentUnit server", "DotNetCoFluentUnit", "DotNetCoFluentUnit", "ConnectToServerFromIorFile", "");
            }

            iCoFluentSchemeController = (ICoFluentSchemeController)iCoFluentUnit.getSchemeControllerInstance();
            // This drops the wrapper of any earlier connection, so
            // getDotNetCoFluentSchemeControllerInstance builds a new one around this controller
            // instead of returning the old one.
            dotNetCoFluentSchemeController = null;
            if (iCoFluentSchemeController == null)
            {
                // On this path ior and iCoFluentUnit already hold the new connection, while both
                // scheme controller properties are null.
                ChannelServices.UnregisterChannel(iiopChannel);
                throw new DotNetCoFluentUnitError(4, "Scheme interpreter access failure", "Cannot retrieve iCoFluentSchemeController interface", "DotNetCoFluentUnit", "DotNetCoFluentUnit", "ConnectToServerFromIorFile", "");
            }
        }

        /// <summary>
        /// its current IOR
        /// </summary>
        public string ior { get; private set; }

        /// <summary>
        /// Current connection
        /// </summary>
        public ICoFluentUnit iCoFluentUnit { get; private set; }

        /// <summary>
        /// Scheme controller of the current connection
        /// </summary>
        public ICoFluentSchemeController iCoFluentSchemeController { get; private set; }

        /// <summary>
        /// Wrapper around the scheme controller of the current connection
        /// </summary>
        public DotNetCoFluentSchemeController dotNetCoFluentSchemeController { get; private set; }
        #endregion helper methods

        #region ICoFluentUnit implementations
        /// <summary>
        /// Each member of this region forwards to the remote unit with no check of its own, and all
        /// of them need an earlier successful ConnectToServerFromIorFile.
        /// </summary>
        public void setLoggingObject(ICoLogger p_iCoLogger)
        {
            iCoFluentUnit.setLoggingObject(p_iCoLogger);
        }

        public void setMaximumVerbosity(int p_iVerbosity)
        {
            iCoFluentUnit.setMaximumVerbosity(p_iVerbosity);
        }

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

        public void setNrIterations(int p_lNrIterations)
        {
            iCoFluentUnit.setNrIterations(p_lNrIterations);
        }

        public int getNrIterations()
        {
            return iCoFluentUnit.getNrIterations();
        }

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

        public int getNrInputParameters()
        {
            return iCoFluentUnit.getNrInputParameters();
        }

        public string getInputParameterNameByIndex(int p_iInputParameterIndex)
        {
            return iCoFluentUnit.getInputParameterNameByIndex(p_iInputParameterIndex);
        }

        public void setInputParameterValueByIndex(int p_iInputParameterIndex, float p_lfInputParameterValue)
        {
            iCoFluentUnit.setInputParameterValueByIndex(p_iInputParameterIndex, p_lfInputParameterValue);
        }

        public void setInputParameterValueByName(string p_stringInputParameterName, float p_lfInputParameterValue)
        {
            iCoFluentUnit.setInputParameterValueByName(p_stringInputParameterName, p_lfInputParameterValue);
        }

        public int getNrOutputParameters()
        {
            return iCoFluentUnit.getNrOutputParameters();
        }

        public string getOutputParameterNameByIndex(int p_iOutputParameterIndex)
        {
            return iCoFluentUnit.getOutputParameterNameByIndex(p_iOutputParameterIndex);
        }

        public float getOutputParameterValueByIndex(int p_iOutputParameterIndex)
        {
            return iCoFluentUnit.getOutputParameterValueByIndex(p_iOutputParameterIndex);
        }

        public float getOutputParameterValueByName(string p_stringOutputParameterName)
        {
            return iCoFluentUnit.getOutputParameterValueByName(p_stringOutputParameterName);
        }

        public int getNrReports()
        {
            return iCoFluentUnit.getNrReports();
        }

        public string getReportNameByIndex(int p_iReportIndex)
        {
            return iCoFluentUnit.getReportNameByIndex(p_iReportIndex);
        }

        public string getReportDescription(string p_szReportName)
        {
            return iCoFluentUnit.getReportDescription(p_szReportName);
        }

        public byte[] getReportBuffer(string p_szReportName, string p_szReportFormat)
        {
            return iCoFluentUnit.getReportBuffer(p_szReportName, p_szReportFormat);
        }

        /// <summary>
        /// The proxies, the cached wrapper and the registered channel are kept after this call;
        /// nothing here resets them.
        /// </summary>
        public void terminate()
        {
            iCoFluentUnit.terminate();
        }


        /// <summary>
        /// This returns the raw remote scheme controller through a new remote call each time.
        /// getDotNetCoFluentSchemeControllerInstance returns the cached wrapper instead.
        /// </summary>
        public MarshalByRefObject getSchemeControllerInstance()
        {
            return iCoFluentUnit.getSchemeControllerInstance();
        }


        public MarshalByRefObject getCapeUnitControllerInstance()
        {
            return iCoFluentUnit.getCapeUnitControllerInstance();
        }



        /// <summary>
        /// Return a DotNetCoFluentSchemeController that wraps the scheme
        /// controller interface of the current connection.
        /// </summary>
        /// <returns>DotNetCoFluentSchemeController</returns>
        public DotNetCoFluentSchemeController getDotNetCoFluentSchemeControllerInstance()
        {
            // The wrapper is built once per connection and reused. ConnectToServerFromIorFile
            // resets it to null, so the next call wraps the new controller.
            if (dotNetCoFluentSchemeController == null)
            {
                //iCoFluentSchemeController has not been defined means that server IOR was not available or
                //not accessible. Simulation connection is not possible.
                if (iCoFluentSchemeController == null)
                {
                    // This uses the same code 3 as an unreachable unit in
                    // ConnectToServerFromIorFile; m_stringOperation tells the two apart.
                    throw new DotNetCoFluentUnitError(3, "Connection failure", "Cannot connect with Fluent server", "DotNetCoFluentUnit", "DotNetCoFluentUnit", "getSchemeControllerInstance", "");
                }

                dotNetCoFluentSchemeController = new DotNetCoFluentSchemeController(iCoFluentSchemeController);
            }
            return dotNetCoFluentSchemeController;
        }
        #endregion ICoFluentUnit implementations
    }//DotNetCoFluentUnit

    /// <summary>
    /// Manage CFD Simulations with Fluent
    /// </summary>
    public class DotNetCoFluentSchemeController : ICoFluentSchemeController, IIdlEntity
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public DotNetCoFluentSchemeController(ICoFluentSchemeController p_iCoFluentSchemeController)
        {
            // The controller is stored without a null check, and a null one makes every forwarding
            // call throw NullReferenceException.
            iCoFluentSchemeController = p_iCoFluentSchemeController;
        }

        /// <summary>
        /// Wrapped scheme controller
        /// </summary>
        public ICoFluentSchemeController iCoFluentSchemeController { get; private set; }


        #region ICoFluentSchemeController implementations
        public bool createFolder(string p_stringLocalFolder)
        {
            return iCoFluentSchemeController.createFolder(p_stringLocalFolder);
        }

        public void setLoggingObject(ICoLogger p_iCoLogger)
        {
            iCoFluentSchemeController.setLoggingObject(p_iCoLogger);
        }
                        
        public void setMaximumVerbosity(int p_lMaximumVerbosity)
        {
            iCoFluentSchemeController.setMaximumVerbosity(p_lMaximumVerbosity);
        }

        public void execScheme(string p_szSchemeCommand)
        {
            iCoFluentSchemeController.execScheme(p_szSchemeCommand);
        }

        public string execSchemeToString(string p_szSchemeCommand)
        {
            return iCoFluentSchemeController.execSchemeToString(p_szSchemeCommand);
        }

        public void doMenuCommand(string p_szMenuCommand)
        {
            iCoFluentSchemeController.doMenuCommand(p_szMenuCommand);
        }

        /// <summary>
        /// Question exceptions raised by the remote call reach the caller as the AAS_CORBA types,
        /// because this wrapper does not convert them.
        /// </summary>
        public string doMenuCommandToString(string p_szMenuCommand)
        {
            return iCoFluentSchemeController.doMenuCommandToString(p_szMenuCommand);
        }

        /// <summary>
        /// Set the value of a top-level Fluent variable.
        /// </summary>
        /// <param name="p_szRpVar">name of the top level CFD variable</param>
        /// <param name="p_szRpVarValue">value of the top level CFD variable</param>
        public void setRpVar(string p_szRpVar, string p_szRpVarValue)
        {
            iCoFluentSchemeController.setRpVar(p_szRpVar, p_szRpVarValue);
        }

        /// <summary>
        /// Get the value of a top-level Fluent variable.
        /// </summary>
        /// <param name="p_szRpVar">input: name of the top level CFD variable</param>
        /// <returns>output: value of the top level CFD variable</returns>
        public string getRpVar(string p_szRpVar)
        {
            return iCoFluentSchemeController.getRpVar(p_szRpVar);
        }

        /// <summary>
        /// The whole file travels in one byte array, both for upload and download.
        /// </summary>
        public void uploadFileFromBuffer(string p_szFileName, byte[] p_pFileContent)
        {
            iCoFluentSchemeController.uploadFileFromBuffer(p_szFileName, p_pFileContent);
        }

        public byte[] downloadFileToBuffer(string p_szFileName)
        {
            return iCoFluentSchemeController.downloadFileToBuffer(p_szFileName);
        }

        #endregion ICoFluentSchemeController implementations
    }//DotNetCoFluentSchemeController
}//namespace AAS_CORBA
