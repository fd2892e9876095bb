/*
 * Starts the helper process: one XML-serialized AccessBridgeRequest is read from standard input
 * (UTF-8), executed by AccessBridgeService, and the XML-serialized AccessBridgeResponse is written
 * to standard output (UTF-8), with CR written as a character reference so values such as a Long Text
 * line break (CR LF) arrive unchanged. Any exception becomes Success=false with its message and exit code 1.
 * The database password comes only from TALVIREN_ACCESS_PASSWORD, which the service reads.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace TalviRen.AccessBridge {
    internal static class Program {
        private static int Main() {
            AccessBridgeResponse response;
            try {
                AccessBridgeRequest request;
                using (var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false))) {
                    request = (AccessBridgeRequest)new XmlSerializer(typeof(AccessBridgeRequest)).Deserialize(input);
                }
                response = new AccessBridgeService().Execute(request);
            } catch (Exception exception) {
                response = new AccessBridgeResponse { Success = false, ErrorMessage = exception.Message };
            }
            using (var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)))
            using (var writer = XmlWriter.Create(output, new XmlWriterSettings { NewLineHandling = NewLineHandling.Entitize })) {
                new XmlSerializer(typeof(AccessBridgeResponse)).Serialize(writer, response);
            }
            return response.Success ? 0 : 1;
        }
    }
}
