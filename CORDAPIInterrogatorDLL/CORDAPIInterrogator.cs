/*
 * Queries an HTTP API for organisations changed since a given ISO date, then builds one XML file
 * from a header template followed by each organisation's record, fetched from its own link.
 * createPartialXMLFile runs getSyncData and then writeToFile, and that order is required because
 * writeToFile reads moOrgLinkList and mRecordCount, which getSyncData sets. getSyncData checks the
 * date, requests the list, reads the total count from a response header and collects the OrgLink
 * values. Logging goes through logOutput to the console, an appended log file, or both. The log
 * file is opened in the constructor and closed when createPartialXMLFile finishes, so one instance
 * serves one run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;


namespace CORDAPIInterrogatorDLL
{


    public  class CORDAPIInterrogator
    {
        /// <summary>
        /// Chooses where logOutput writes; the one-argument logOutput overload uses BOTH.
        /// </summary>
        private enum ENUM_OUTPUT_LEVEL
        {
            CONSOLE,
            LOGFILE,
            BOTH
        }

        private string mHeaderCodeSystemFile = "HeaderCodeSystems.txt";
        /// <summary>
        /// The name carries the time the instance was created, with no colons, so a second instance
        /// created within the same second would overwrite this file, since writeToFile uses
        /// FileMode.Create.
        /// </summary>
        private string mOutputXMLFile = "APISyncFile_" + DateTime.Now.ToString("yyyy-MM-ddTHHmmss") + ".xml";
        private string mOutputLogFile = "APILogFile.log";

        /// <summary>
        /// These two values replace $Date and $DateTime in the template, and they are fixed when
        /// the instance is created.
        /// </summary>
        private string mSystemDateTimeIsoFormat = DateTime.Now.ToString("yyyy-MM-dd");
        private string mSystemDateTimeSchemaFormat = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        private Stack progressMarkersStack = new Stack();

        private  int mRecordCount;
        private  HttpWebResponse moResponse;
        private List<String> moOrgLinkList = null;
        private const string exceptionPrefix = "getSyncData Exception :";

        /// <summary>
        /// Accepts YYYY-MM-DD with a year from 1000 to 2999, a month from 01 to 12 and a day from
        /// 01 to 31; days are not checked against the month, so 2023-02-31 passes.
        /// </summary>
        private const string mISOFormatDateRegExPattern = "^[12]\\d{3}-(0[1-9]|1[0-2])-(0[1-9]|[12]\\d|3[01])$";
        
        
        private FileStream outputLogFileStream = null;
        private StreamWriter outputLogFileWriter = null;

        public CORDAPIInterrogator()
        {
            // Every LOGFILE or BOTH log call needs this writer open, including calls made from the
            // constructor onward, until createPartialXMLFile closes it.
            this.outputLogFileStream = new FileStream(this.mOutputLogFile, FileMode.Append);
            this.outputLogFileWriter = new StreamWriter(this.outputLogFileStream);
            
            // The markers are pushed in descending order so that Peek returns 10 first;
            // logProgress pops each one once its percentage is reached, so each marker prints at
            // most once per instance.
            this.progressMarkersStack.Push(100);
            this.progressMarkersStack.Push(95);
            this.progressMarkersStack.Push(80);
            this.progressMarkersStack.Push(65);
            this.progressMarkersStack.Push(50);
            this.progressMarkersStack.Push(40);
            this.progressMarkersStack.Push(25);
            this.progressMarkersStack.Push(10);
                
        }




        /// <summary>
        /// Any exception from either step is logged and turned into exit code 1 instead of being
        /// rethrown to the caller.
        /// </summary>
        public void createPartialXMLFile(String APIURL, String lastChangeDate)
        {
            this.logOutput("Command Line Arguments:\n" + APIURL + "\n" + lastChangeDate, CORDAPIInterrogator.ENUM_OUTPUT_LEVEL.CONSOLE);
            try {     
                getSyncData(APIURL, lastChangeDate);
                writeToFile();
            }
            catch (Exception e) {
                this.logOutput(e.Message);
                Environment.ExitCode = 1;
            }
            finally  {
                if (this.outputLogFileWriter != null)
                {
                    // Closing the writer flushes its buffered log lines; after this point any
                    // further logOutput call that writes to the file would fail.
                    this.outputLogFileWriter.Close();
                    this.outputLogFileStream.Close();
                }
            }
        }




       private void getSyncData(String APIURL, String lastChangeDate)
       {
            this.logOutput("getSyncData called", CORDAPIInterrogator.ENUM_OUTPUT_LEVEL.LOGFILE);

               Regex rgISODate = new Regex(mISOFormatDateRegExPattern); 
               if (!rgISODate.Match(lastChangeDate).Success) 
               {
                   throw new Exception("Please check the date provided " + lastChangeDate);
               }


           // Produces <APIURL>?LastChangeDate=<date>&_format=xml, which assumes APIURL carries no
           // query string of its own.
           String APIsearchtext = APIURL + @"?LastChangeDate=" + lastChangeDate +@"&_format=xml";

           // The response is kept in a field because getHeaderValue reads its headers rather than
           // taking a parameter.
           this.moResponse = getAPIResponse(APIsearchtext);
           this.logOutput("getSyncData successful", CORDAPIInterrogator.ENUM_OUTPUT_LEVEL.LOGFILE);

           // Int32.Parse throws if the header is missing, which gives null, or if it is not
           // numeric; createPartialXMLFile catches and logs that exception.
           this.mRecordCount = Int32.Parse(getHeaderValue("X-Total-Count"));


           // Rejecting zero here also keeps logProgress from dividing by zero.
           if (this.getRecordCount() == 0)
           {
               throw new Exception(APIsearchtext + " didn't return any results");
           }


           //  - Parse response into XML to create XDocument
           XDocument loadedXDoc = XDocument.Parse(getResponseString(this.moResponse));

           //  - linq query to create List of strings and retrieves the OrgLink value from each element
           this.moOrgLinkList = (from x in loadedXDoc.Root.Elements("Organisation") select (string)x.Element("OrgLink")).ToList();
       }
        public int getRecordCount()
        {
            logOutput("getRecordCount called", CORDAPIInterrogator.ENUM_OUTPUT_LEVEL.LOGFILE);

            return this.mRecordCount;
        }
        /// <summary>
        /// HttpWebRequest.GetResponse throws a WebException for error statuses, so most failed
        /// requests surface here rather than at the status check in getResponseString.
        /// </summary>
        private HttpWebResponse getAPIResponse(string path)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(path);
            request.Method = WebRequestMethods.Http.Get;
            request.ContentLength = 0;

            request.ContentType = @"application/xml";
            request.Accept = @"application/xml";

            return (HttpWebResponse)request.GetResponse();
        }
        private String getHeaderValue(String property)
        {
            return this.moResponse.Headers[property];
        }
        /// <summary>
        /// Reads the whole body as a string and returns null if there is no stream. Disposing the
        /// reader also closes the response stream.
        /// </summary>
        private String getResponseString(HttpWebResponse resp)
        {
            String aRetVal = null;
            if (resp.StatusCode != HttpStatusCode.OK)
            {
                throw new ApplicationException(string.Format(
                                    "Request failed. Received HTTP {0}",
                                    resp.StatusCode));
            }

            Stream ReceiveStream = resp.GetResponseStream();

            if (ReceiveStream != null)
                using (StreamReader reader = new StreamReader(ReceiveStream))
                    aRetVal = reader.ReadToEnd();

            return aRetVal;
        }

        private void logOutput (String Message)
        {
            this.logOutput(Message, ENUM_OUTPUT_LEVEL.BOTH);
        }
        private void logOutput(string message, ENUM_OUTPUT_LEVEL level)
        {
            switch (level)
            {

                case ENUM_OUTPUT_LEVEL.CONSOLE:
                    Console.WriteLine(message);
                    break;
                case ENUM_OUTPUT_LEVEL.LOGFILE:
                    // Log file lines get a timestamp followed by a comma; console lines carry no
                    // prefix.
                    outputLogFileWriter.WriteLine(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "," + message);
                    break;
                case ENUM_OUTPUT_LEVEL.BOTH:
                    Console.WriteLine(message);
                    outputLogFileWriter.WriteLine(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "," + message);
                    break;

                default:
                    break;
            }
        }
        private void writeToFile()
        {
            this.logOutput("writeToFile called", CORDAPIInterrogator.ENUM_OUTPUT_LEVEL.LOGFILE);
            this.logOutput("Records Found = " + getRecordCount(), CORDAPIInterrogator.ENUM_OUTPUT_LEVEL.CONSOLE);
            this.logOutput("getRecordCount successful " + mRecordCount + " records in batch", CORDAPIInterrogator.ENUM_OUTPUT_LEVEL.LOGFILE);

            FileStream outputFileStream = null;
            StreamWriter outputFileWriter = null;      

            try
            {
                outputFileStream = new FileStream(this.mOutputXMLFile, FileMode.Create);
                outputFileWriter = new StreamWriter(outputFileStream);

           
                this.logOutput("writeToFile - reading template data from " + mHeaderCodeSystemFile);
                this.logOutput("writeToFile - writing template manifest and codesyetems data to  " + mOutputXMLFile);

                // $DateTime must be replaced before $Date, otherwise "$DateTime" would first
                // become the date followed by "Time". $Records receives the header count, not the
                // number of links.
                foreach (string line in System.IO.File.ReadLines(mHeaderCodeSystemFile))
                {
                    var modifiedLine = line.Replace("$DateTime", mSystemDateTimeSchemaFormat).Replace("$Date", mSystemDateTimeIsoFormat).Replace("$Records", this.mRecordCount.ToString());
                    outputFileWriter.WriteLine(modifiedLine);
                }

                this.logOutput("writeToFile - template manifest and codesyetems data written to " + mOutputXMLFile);
                this.logOutput("writeToFile - writing XML payload records to " + mOutputXMLFile);

                outputFileWriter.WriteLine("<Organisations>");

                int recordCounter = 0; 

                foreach (string orgLink in this.moOrgLinkList)
                {
                    using HttpWebResponse orgResponse = this.getAPIResponse(orgLink);
                    string orgData = getResponseString(orgResponse);
                    // Drops the first 38 characters of each record body before appending it. A
                    // body shorter than 38 characters throws here, and a null body throws a
                    // NullReferenceException.
                    orgData = orgData.Substring(38);
                    outputFileWriter.WriteLine(orgData);
                    recordCounter++;
                    // Progress is measured against the header count, so if the list holds fewer
                    // links than X-Total-Count, the later markers never print.
                    this.logProgress(recordCounter, this.mRecordCount);
                }

                outputFileWriter.WriteLine("</Organisations>\n");
                outputFileWriter.WriteLine("</HSCOrgRefData:OrgRefData>\n");

                // The streams are closed before the success message; the catch block closes them
                // again, and closing twice has no effect.
                outputFileWriter.Close();
                outputFileStream.Close();

                this.logOutput("writeToFile -  complete " + this.mRecordCount + " records written successfully to " + mOutputXMLFile);
            }
            catch (Exception e)
            {


                // If the FileStream constructor itself failed, both variables are still null.
                outputFileWriter?.Close();
                outputFileStream?.Close();

                // Rollback: a partial output file is deleted and the error is logged instead of
                // rethrown, with exit code 1. The exception is rethrown only when no file exists, and the rethrow
                // keeps the message but loses the original type and stack.
                if (File.Exists(mOutputXMLFile))
                {
                    File.Delete(mOutputXMLFile);
                    this.logOutput("Process rolled back - message = " + e.Message);
                    this.logOutput(mOutputXMLFile + " has been removed",CORDAPIInterrogator.ENUM_OUTPUT_LEVEL.BOTH);
                    Environment.ExitCode = 1;
                }
                else
                {
                    throw new Exception (e.Message);
                }
            }

           
        }
        private void logProgress(Int32 recordCounter, Int32 recordCount)
        {
            // Uses integer division. For 3 of 7 records, 300 / 7 = 42, so one call pops and prints
            // 10, 25 and 40; the loop lets a single record pass several markers at once.
            Int32 percentDone = (recordCounter * 100 / recordCount);
            while (this.progressMarkersStack.Count > 0 && percentDone >= (int)this.progressMarkersStack.Peek())
            { 
               this.logOutput(this.progressMarkersStack.Pop() + " percent of records written",CORDAPIInterrogator.ENUM_OUTPUT_LEVEL.CONSOLE);
            }
        }
    }
}
