// Stand-in for a Dynamics CRM organisation service: HTTP front end of the in-memory organisation (see Organization.cs).
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;

/// <summary>
/// Unlike a real organisation service, which speaks SOAP through WCF and authenticates callers,
/// this one takes a bare DataContract POST, accepts whatever user and caller id its headers name,
/// and runs one Handle call at a time.
/// </summary>
static class Program
{
    static void Main(string[] args)
    {
        if (args.Length == 0) { Console.Error.WriteLine("usage: CrmServer.exe http://localhost:PORT/ [seed.xml]"); Environment.Exit(2); }
        var url = args[0].TrimEnd('/') + "/";
        GC.KeepAlive(typeof(Microsoft.Crm.Sdk.Messages.WhoAmIRequest)); // loads Microsoft.Crm.Sdk.Proxy so KnownTypesResolver sees its messages
        var org = new Organization(XElement.Load(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.xml")));
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        Console.WriteLine("CRM stand-in listening on " + url);
        Console.Out.Flush();
        while (true)
        {
            var context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(org, context));
        }
    }

    static DataContractSerializer Serializer(Type t) => new DataContractSerializer(t, null, int.MaxValue, false, false, null, new KnownTypesResolver());

    // Body: DataContract XML of an OrganizationRequest; headers X-Crm-CallerId (Guid) and X-Crm-User (Domain\Username).
    // Answers 200 with an OrganizationResponse or 500 with an OrganizationServiceFault.
    static void Serve(Organization org, HttpListenerContext c)
    {
        var body = new MemoryStream();
        string name = "?";
        try
        {
            var request = (OrganizationRequest)Serializer(typeof(OrganizationRequest)).ReadObject(c.Request.InputStream);
            name = request.RequestName;
            Guid.TryParse(c.Request.Headers["X-Crm-CallerId"], out var caller);
            OrganizationResponse response;
            lock (org) response = org.Handle(request, caller, c.Request.Headers["X-Crm-User"]);
            Serializer(typeof(OrganizationResponse)).WriteObject(body, response);
            Console.Error.WriteLine(name + ": ok");
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(name + ": fault: " + e.Message);
            body.SetLength(0);
            Serializer(typeof(OrganizationServiceFault)).WriteObject(body, new OrganizationServiceFault { Message = e.Message });
            c.Response.StatusCode = 500;
        }
        c.Response.ContentType = "text/xml; charset=utf-8";
        c.Response.ContentLength64 = body.Length;
        c.Response.OutputStream.Write(body.ToArray(), 0, (int)body.Length);
        c.Response.Close();
    }
}
