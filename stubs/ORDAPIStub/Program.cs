// Stand-in for the NHS Organisation Reference Data (ORD) API, which these machines can't reach. It serves
// the Organisation records of a data file to ORDAPIInterrogator, on the address it is started with:
//   GET .../ORD/2-0-0/sync?LastChangeDate=yyyy-MM-dd  X-Total-Count and the OrgLinks of the records
//                                                     changed on or after that date
//   GET .../ORD/2-0-0/organisations/<code>           that record, or 404
// Usage: dotnet run --project stubs/ORDAPIStub -- http://127.0.0.1:5080/ stubs/ORDAPIStub/Organisations.xml
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace ORDAPIStub
{
    class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("ORD API stand-in listening on " + args[0]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                var organisations = XDocument.Load(args[1]).Descendants("Organisation");
                string body = null;

                if (path.EndsWith("/ORD/2-0-0/sync"))
                {
                    string lastChangeDate = context.Request.QueryString["LastChangeDate"];
                    var changed = organisations.Where(o => string.CompareOrdinal((string)o.Element("LastChangeDate").Attribute("value"), lastChangeDate) >= 0).ToList();
                    context.Response.Headers["X-Total-Count"] = changed.Count.ToString();
                    body = new XElement("Organisations", changed.Select(o => new XElement("Organisation",
                        new XElement("OrgLink", new Uri(context.Request.Url, "organisations/" + getCode(o))),
                        o.Element("LastChangeDate")))).ToString();
                }
                else if (path.Contains("/ORD/2-0-0/organisations/"))
                {
                    string code = path.Substring(path.LastIndexOf('/') + 1);
                    XElement record = organisations.FirstOrDefault(o => getCode(o) == code);
                    if (record != null)
                        body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + record;
                }

                if (body == null)
                    context.Response.StatusCode = 404;
                else
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.ContentType = "application/xml";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                context.Response.Close();
            }
        }

        private static string getCode(XElement organisation)
        {
            return (string)organisation.Element("OrgId").Attribute("extension");
        }
    }
}
