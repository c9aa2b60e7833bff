/*
 * Gives EWS a trace listener whose Trace callback takes a trace type and message and ignores both.
 */
using Microsoft.Exchange.WebServices.Data;

namespace office365lib
{

    class TraceListener : ITraceListener
    {

        public void Trace(string traceType, string traceMessage)
        {

        }

        private void CreateXMLTextFile(string fileName, string traceContent)
        {

        }

    }

}
