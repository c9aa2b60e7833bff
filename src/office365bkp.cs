/*
 * Holds process-wide static state for the partial class office365bkp: one constant, plus counters,
 * flags, paths and a Hashtable that any member of the class can read and change.
 */
using Microsoft.Exchange.WebServices.Data;
using Ionic.Zip;
using System.Dynamic;
using System.Net.Http.Headers;
using Microsoft.Identity.Client;
using System.Security.Principal;
using System.Collections;
using System.Net.Http;

namespace office365lib
{
    public partial class office365bkp
    {
        /// <summary>
        /// As a const, 5000 is copied into any code that uses it when that code is compiled.
        /// </summary>
        public const int nCount = 5000;
        /// <summary>
        /// Stays null until other code assigns it, as do the string fields below.
        /// </summary>
        public static Hashtable Guid_hash;
        public static string splitfolderpath;
        public static string splitfoldercontent;
        public static long itemnumber;
        public static bool bzipdivide;
        public static string sTotalfilepath;
        public static string destination_temp;
        public static string inc_status;
        public static int nErrorcount = 0;
        public static long Totalitems = 0;
        public static long countzip = 0;

        public static int zipcount = 0;
    }
}
