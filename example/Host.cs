// Plays the host program: shows the element that Program.CreateRootElement returns, hands each
// line of standard input to it as an XML "gtkcatalog" operation, and prints the talkback.
using System;
using System.IO;
using System.Threading;
using Bloomberg.SmartClient.ClientServices.ApplicationAggregateProperties;
using BloombergLP.BDE;

namespace Bloomberg.GtkComponentBrowser.Example
{
    public static class Host
    {
        /// <summary>
        /// WPF needs its UI thread to be a single-threaded apartment; creating the Application or
        /// Window on another kind of thread throws.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            System.Windows.Application application = new System.Windows.Application();
            System.Windows.Window window = new System.Windows.Window { Title = "gtkcatalog", Width = 800, Height = 400 };
            window.Content = Program.CreateRootElement(args);

            bdemSchema schema;
            // The schema comes from a resource embedded in Program's assembly, and the talkback
            // handler below needs it. The reader is disposed once the whole text is read.
            using (StreamReader reader = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("Bloomberg.GtkComponentBrowser.GtkCatalogSchema.xsd")))
            {
                schema = new bdemSchema(reader.ReadToEnd());
            }
            // The bytes are decoded as a BER "talkback" record, whatever the encoding argument
            // says, and printed as indented text. The handler runs on whichever thread raises
            // Sent.
            SCAggregateConnector.Sent += (schemaName, version, encoding, data) =>
            {
                bcemAggregate talkback = new bcemAggregate(schema, "talkback");
                talkback.BerDecode(data);
                Console.Write(talkback.print());
            };

            // Console.ReadLine blocks, and the UI thread is busy in Run, so input is read here.
            // Each line is published as one UTF-8 XML message from this thread, not the UI thread.
            // A line that fails is reported on standard error, and reading goes on until end of
            // input.
            Thread input = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    try
                    {
                        SCAggregateConnector.Publish("gtkcatalog", new Version(1, 0), MessageEncoding.XML, System.Text.Encoding.UTF8.GetBytes(line));
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex.Message);
                    }
                }
            });
            // A background thread does not keep the process alive after the window closes.
            input.IsBackground = true;
            input.Start();
            // Run blocks until the application shuts down.
            application.Run(window);
        }
    }
}
