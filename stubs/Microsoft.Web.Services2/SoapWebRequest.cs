// Stand-in for Microsoft.Web.Services2 (WSE 2.0): a web request whose envelope the caller writes.
using System;
using System.Collections;
using System.Net;
using Microsoft.Web.Services2.Addressing;
using Microsoft.Web.Services2.Security;

namespace Microsoft.Web.Services2
{
    /// <summary>
    /// Builds an HttpWebRequest from the URL and passes Method, Timeout and ContentType straight
    /// through to it; each request gets its own SoapContext, with empty addressing and security
    /// headers, and a Pipeline whose two filter lists start empty.
    /// </summary>
    public class SoapWebRequest
    {
        public SoapWebRequest(string url)
        {
            Request = (HttpWebRequest)WebRequest.Create(url);
            SoapContext = new SoapContext();
            Pipeline = new Pipeline();
        }

        /// <summary>The HTTP request that carries the envelope.</summary>
        public WebRequest Request { get; private set; }
        public SoapContext SoapContext { get; private set; }
        public Pipeline Pipeline { get; private set; }

        public string Method
        {
            get { return Request.Method; }
            set { Request.Method = value; }
        }

        public int Timeout
        {
            get { return Request.Timeout; }
            set { Request.Timeout = value; }
        }

        public string ContentType
        {
            get { return Request.ContentType; }
            set { Request.ContentType = value; }
        }
    }

    public class SoapContext
    {
        // Set once the headers have been written into the envelope; SendEnvelope resets it by
        // reflection.
#pragma warning disable 0169
        private bool _processed;
#pragma warning restore 0169

        public SoapContext()
        {
            Addressing = new AddressingHeaders();
            Security = new Security.Security();
        }

        public SoapEnvelope Envelope { get; set; }
        public AddressingHeaders Addressing { get; private set; }
        public Security.Security Security { get; private set; }
    }

    public class Pipeline
    {
        public ArrayList InputFilters { get; } = new ArrayList();
        public ArrayList OutputFilters { get; } = new ArrayList();
    }
}

namespace Microsoft.Web.Services2.Security
{
    /// <summary>The security headers of a message: the tokens and elements to add.</summary>
    public class Security
    {
        public ArrayList Tokens { get; } = new ArrayList();

        public void Clear()
        {
            Tokens.Clear();
        }
    }
}

namespace Microsoft.Web.Services2.Addressing
{
    public class AddressingHeaders
    {
        public EndpointReference Destination { get; set; }
        public Action Action { get; set; }
        public To To { get; set; }

        public void Clear()
        {
            Destination = null;
            Action = null;
            To = null;
        }
    }

    public class EndpointReference
    {
        public EndpointReference(Uri address) { Address = address; }
        public Uri Address { get; private set; }
    }

    public class Action
    {
        public Action(string value) { Value = value; }
        public string Value { get; private set; }
    }

    public class To
    {
        public To(Uri value) { Value = value; }
        public Uri Value { get; private set; }
    }
}
