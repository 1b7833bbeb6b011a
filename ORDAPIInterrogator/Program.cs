/*
 * Command-line entry point that requires exactly two arguments, an API service URL and a
 * last-change date, and passes them in that order to createPartialXMLFile.
 */
using System;
using CORDAPIInterrogatorDLL;

namespace ORDAPIInterrogator
{
    class Program
    {
        static void Main(string[] args)
        {
            CORDAPIInterrogator cORDAPIIntG = new CORDAPIInterrogator();

            if (args == null || args.Length != 2)
            {
                Console.WriteLine("Please provide the following arguments:\nURL for the API Service\nLastChangeDate");
                // Throwing here ends the run with an unhandled exception after the prompt, so
                // createPartialXMLFile is never reached with missing or extra arguments.
                throw new Exception("Usage:  dotnet ORDAPIInterrogator https://directory.spineservices.nhs.uk/ORD/2-0-0/sync 2018-10-17");
            }
            else
            cORDAPIIntG.createPartialXMLFile(args[0], args[1]);
        }
    }
}
