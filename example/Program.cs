/*
 * Connects through the key file, loads the case, lists the input names, overrides one input, runs
 * 30 iterations, prints every output and the ASCII residuals report, then terminates the server.
 */
using System;
using System.Globalization;
using System.Text;
using AAS_CORBA;

namespace Example
{
    /// <summary>
    /// Example of a caller: runs one case on Fluent as a Server with one input parameter changed.
    /// Usage: Example.exe keyFile caseFile parameterName parameterValue
    /// </summary>
    public class Program
    {
        public static void Main(string[] p_args)
        {
            DotNetCoFluentUnit dotNetCoFluentUnit = new DotNetCoFluentUnit();
            // p_args needs four entries; a missing one throws IndexOutOfRangeException where it is
            // first read.
            dotNetCoFluentUnit.ConnectToServerFromIorFile(p_args[0]);
            dotNetCoFluentUnit.loadCase(p_args[1]);
            for (int i = 0; i < dotNetCoFluentUnit.getNrInputParameters(); i++)
            {
                Console.WriteLine("input parameter " + dotNetCoFluentUnit.getInputParameterNameByIndex(i));
            }

            // Invariant culture makes a value such as "1.5" parse the same whatever the machine's
            // locale.
            dotNetCoFluentUnit.setInputParameterValueByName(p_args[2], float.Parse(p_args[3], CultureInfo.InvariantCulture));
            dotNetCoFluentUnit.setNrIterations(30);
            dotNetCoFluentUnit.calculate();
            for (int i = 0; i < dotNetCoFluentUnit.getNrOutputParameters(); i++)
            {
                Console.WriteLine(dotNetCoFluentUnit.getOutputParameterNameByIndex(i) + " = " + dotNetCoFluentUnit.getOutputParameterValueByIndex(i).ToString(CultureInfo.InvariantCulture));
            }

            Console.WriteLine("report residuals (iteration residual):");
            Console.Write(Encoding.ASCII.GetString(dotNetCoFluentUnit.getReportBuffer("residuals", "txt")));
            dotNetCoFluentUnit.terminate();
        }
    }
}
