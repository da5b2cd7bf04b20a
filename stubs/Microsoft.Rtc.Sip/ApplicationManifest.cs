// Stand-in for the SIP server's Microsoft.Rtc.Sip API (the server is not to be had here): the
// application manifest, XML whose requestFilter names the request methods the application gets
// ("ALL" or a comma-separated list) and whose script dispatches them to a method of it.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

namespace Microsoft.Rtc.Sip
{
    /// <summary>Marks the class the server creates for each server transaction.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultRTCClassAttribute : Attribute { }

    public class CompilerErrorException : Exception
    {
        internal CompilerErrorException(string[] errorMessages) : base(string.Join("\r\n", errorMessages))
        {
            ErrorMessages = errorMessages;
        }

        public string[] ErrorMessages { get; private set; }
    }

    public class ApplicationManifest
    {
        private string text;
        private string[] methods;
        internal string Dispatch;

        public static ApplicationManifest CreateFromString(string text)
        {
            return new ApplicationManifest { text = text };
        }

        /// <summary>Throws CompilerErrorException with one message for each fault.</summary>
        public void Compile()
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(text);
            }
            catch (XmlException e)
            {
                throw new CompilerErrorException(new string[] { e.Message });
            }

            List<string> errors = new List<string>();
            XmlElement filter = (XmlElement)doc.SelectSingleNode("//requestFilter");
            if (filter == null)
                errors.Add("The manifest has no requestFilter.");
            else
                methods = Array.ConvertAll(filter.GetAttribute("methodNames").Split(','), m => m.Trim().ToUpperInvariant());

            XmlNode script = doc.SelectSingleNode("//script");
            Match dispatch = Regex.Match(script == null ? "" : script.InnerText, @"Dispatch\(\s*""(\w+)""\s*\)");
            if (!dispatch.Success)
                errors.Add("The manifest has no script that dispatches to a method.");
            Dispatch = dispatch.Groups[1].Value;

            if (errors.Count > 0)
                throw new CompilerErrorException(errors.ToArray());
        }

        internal bool Accepts(string method)
        {
            return Array.IndexOf(methods, "ALL") >= 0 || Array.IndexOf(methods, method.ToUpperInvariant()) >= 0;
        }
    }
}
